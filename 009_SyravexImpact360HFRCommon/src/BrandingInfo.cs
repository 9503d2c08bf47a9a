/*
 * Carries brand, product and directory names; BundleUtils.RetrieveBrandingInfo fills four of them
 * from XML, and ToString reports the same four, omitting DirectoryName.
 */
namespace Syravex.Impact360.HFR_Common
{
    public class BrandingInfo
    {
        public string BrandName;
        public string BrandVersion;
        public string ProductName;
        public string ProductShortName;
        public string DirectoryName;

        public override string ToString()
        {
            return string.Format("BrandName = {0}, BrandVersion = {1} , ProductName = {2}, ProductShortName = {3}", BrandName, BrandVersion, ProductName, ProductShortName);
        }
    }
}
