namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// One licensed product, by the code the licence server knows it under.
    /// </summary>
    public sealed class LicenseProduct
    {
        public LicenseProduct(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
