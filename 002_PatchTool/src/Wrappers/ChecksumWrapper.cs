/*
 * Logs the SHA-256 checksum of the file named in the checksum options at information level.
 */
using Microsoft.Extensions.Logging;
using PatchTool.CommandLineOptions;

namespace PatchTool.Wrappers
{
	class ChecksumWrapper
	{
		protected readonly ILogger _logger;

		public ChecksumWrapper(ILogger<ChecksumWrapper> logger)
		{
			_logger = logger;
		}

		public int Process(ChecksumOptions options)
		{
			_logger.LogInformation(Patch.Common.CryptographyWrapper.SHA256CheckSum(options.FilePath));

			// Zero is returned whenever hashing and logging finish without throwing.
			return 0;
		}
	}
}
