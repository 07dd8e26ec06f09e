namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// The licence server's answer: the HTTP status code and the body.
    /// </summary>
    public sealed class LicenseHttpResponse
    {
        public LicenseHttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }
}
