// Stand-in for the site's Bin/PX.Data.dll (see PxData.csproj): PatchTool only reads this
// assembly's file version and its embedded resource PX.Data.Resources.public.pem.
namespace PX.Data
{
    /// <summary>Marks the assembly as the PX.Data stand-in built from stubs/PxData.</summary>
    public static class PXDataStandIn
    {
        public const string PublicKeyResource = "PX.Data.Resources.public.pem";
    }
}
