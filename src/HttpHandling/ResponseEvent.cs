namespace MessageNotificationRelayService.HttpHandling
{
    /// <summary>
    /// What the server answered to one request; a status code of 0 means no answer came.
    /// </summary>
    public class ResponseEvent
    {
        public int StatusCode;
        public string ResponseText;

        public override string ToString()
        {
            return $"StatusCode={StatusCode}, Response={ResponseText}";
        }
    }
}
