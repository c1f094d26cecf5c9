using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.PubMedia.Metadata;
using Bradano.Meps.XPlat.Core.Http;

namespace Bradano.Meps.PubMedia.Query
{
	/// <summary>
	/// The implementation here retries once in the universal language on a 404. Other failures come
	/// back as error results, not as thrown exceptions.
	/// </summary>
	public interface IMediaFileQuery
	{
		/// <summary>
		/// Executes this query by sending an HTTP request to PubMedia's web API and returns the resulting media files.
		/// </summary>
		/// <returns>The <see cref="IMediaFile"/> objects representing internet-hosted media for a specific language and meta-publication (e.g. media for Exodus 1 in audio (MP3) format).</returns>
		Task<IHttpRequestResult<IReadOnlyDictionary<FileFormat, IEnumerable<IMediaFile>>>> GetMediaFilesAsync();
	}
}
