namespace PatchTool.Services.Interfaces
{
    /// <summary>
    /// Checks the signature of a patch archive with the public key held by PX.Data.dll.
    /// </summary>
    internal interface ISignService
    {
        bool VerifyCodeSign(string pxDataDll, string patchZipFilePath, string signatureFilePath);
    }
}
