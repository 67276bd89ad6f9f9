namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Error texts of the Paytrail API client.
    /// </summary>
    public static class Labels
    {
        public const string CredentialsMissing = "Paytrail merchant id and secret key are not configured.";
        public const string ArgumentReferenceRequired = "A value for {0} is required for the Paytrail request.";
        public const string ResponseSignatureInvalid = "The Paytrail response signature is missing or invalid.";
        public const string RequestFailed = "The Paytrail request failed: ";
        public const string ResponseParseError = "The Paytrail response could not be read: ";
        public const string PaymentResponseMissingUrl = "The Paytrail payment response has no transaction id or payment page address.";

        /// <summary>Field of an error item in the error body's meta list.</summary>
        public const string ErrorCodeField = "code";
    }
}
