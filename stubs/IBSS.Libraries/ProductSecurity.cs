// Stand-in for the shared library's product-key check. The product key is a licence check, and the
// algorithm that accepts a key is not part of this code: this replacement accepts no key.
using System;
using IBSS.Libraries.Model.Parameter;
using IBSS.Libraries.Models.Generic.ProductSecurity;

namespace IBSS.Libraries.Model.Parameter
{
    public enum ProductType
    {
        ServiceBus,
        Logger,
    }
}

namespace IBSS.Libraries.Models.Generic.ProductSecurity
{
    public enum VerificationType
    {
        Full,
        RegistrationOnly,
    }

    public enum SerialKeyType
    {
        None = 0,
        Trial,
        TRIAL = Trial,
        Full,
    }

    public enum ProductId
    {
        SERVICE = 1,
        VALUEPACK = 2,
    }
}

namespace IBSS.Libraries.Common.ProductSecurity
{
    public class SerialKeyVerificationResult
    {
        public bool IsValid { get; set; }
        public SerialKeyType Type { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Message { get; set; }
    }

    public static class SerialKeyVerification
    {
        private static SerialKeyVerificationResult Refused(string customer, string key) => new SerialKeyVerificationResult
        {
            IsValid = false,
            Type = SerialKeyType.None,
            Message = string.IsNullOrWhiteSpace(key) ? "No product key is set." : $"The product key for '{customer}' is not valid.",
        };

        public static SerialKeyVerificationResult VerifyKey(ProductType product, string customer, string key) => Refused(customer, key);

        public static SerialKeyVerificationResult VerifyKey(VerificationType verification, string customer, string key) => Refused(customer, key);

        public static SerialKeyVerificationResult VerifyKey(int productId, string customer, string key) => Refused(customer, key);
    }
}
