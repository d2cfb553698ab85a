namespace MessageNotificationRelayService.Lib
{
    /// <summary>
    /// How a background task ended.
    /// </summary>
    public enum ReturnValue
    {
        Canceled
    }
}
