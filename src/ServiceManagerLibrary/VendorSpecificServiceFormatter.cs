namespace Installer.InstallTools
{
    /// <summary>
    /// Formats a service's display name with the manufacturer and product name before it.
    /// </summary>
    public class VendorSpecificServiceFormatter : DefaultServiceFormatter
    {
        private readonly string _manufacturer;
        private readonly string _productName;

        public VendorSpecificServiceFormatter(string manufacturer, string productName)
        {
            _manufacturer = manufacturer;
            _productName = productName;
        }

        public override string FormatDisplayName(ServiceInformation service)
        {
            return $"{_manufacturer} {_productName} {base.FormatDisplayName(service)}";
        }
    }
}
