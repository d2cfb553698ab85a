namespace MessageNotificationRelayService.HttpHandling
{
    /// <summary>
    /// HTTP verbs that DoWebRequest sends.
    /// </summary>
    public enum HttpMethod
    {
        GET
    }
}
