using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace zalledor.Middleware
{
	public static class PatchRpMultipartFormDataRequestMiddlewareExtensions
	{
		public static IApplicationBuilder UsePatchedRpMultipartFormData(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<PatchRpMultipartFormDataRequestMiddleware>();
		}
	}

	/// <summary>Patches multi-part form/data content so that it can be correctly processed if it contains certain, known malformed data.</summary>
	public class PatchRpMultipartFormDataRequestMiddleware
	{
		// If the Quaratia client calls End, but some clients are not calling End, so to patch the malformed multi-part form data by adding an extra "--".
		// (It is only a server patch to maintain backwards compatibility.)

		private static readonly Regex _buildNumRegex = new Regex(@"^Quaratia RP 9.+\.(3\d{3}).+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private const string LineFeed = "\r\n";
		private const string BoundaryTerminator = "--";
		private static byte[] PatchBytes = Encoding.UTF8.GetBytes(BoundaryTerminator + LineFeed);
		private static int BoundaryTerminatorBytesCount = Encoding.UTF8.GetByteCount(BoundaryTerminator);
		private static int BoundaryTerminatorPositionOffset = (0-BoundaryTerminatorBytesCount);

		private readonly RequestDelegate _Next;

		public PatchRpMultipartFormDataRequestMiddleware(RequestDelegate next)
		{
			_Next = next;
		}

		public async Task InvokeAsync(HttpContext context)
		{
			try
			{
				// Any failure while patching is logged and swallowed, and the request continues
				// with the body rewound where it was buffered.
				if (IsPossiblyAffected(context.Request))
				{
					var request = context.Request;
					var b = await TryPatchMultipartFormDataBoundary(context.Request);
					request.Body = b;
					// The new stream is rewound so the form reader starts from the first byte.
					context.Request.Body.Seek(0, SeekOrigin.Begin);
				}
			}
			catch (Exception e)
			{
				Log.Error($"{nameof(TryPatchMultipartFormDataBoundary)} error. Path:{context.Request.Path}. UA:{context.Request.Headers[HeaderNames.UserAgent]}");
				Guid x = Guid.NewGuid();
				Log.LogExceptionWithId(x, e);
				if (context.Request.Body.CanSeek) context.Request.Body.Seek(0, SeekOrigin.Begin);
			}
			

			await _Next(context);
		}

		private static bool IsMultipartContentType(string contentType)
		{
			return !string.IsNullOrEmpty(contentType) && contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private static bool IsPossiblyAffected(HttpRequest request)
		{
			var userAgent = (string) request.Headers.UserAgent;
			var contentType = request.ContentType;
			var isMultipartFormData = IsMultipartContentType(contentType);
			if (!isMultipartFormData)
			{
				return false;
			}

			// A multipart request with no user agent is treated as affected.
			if (string.IsNullOrEmpty(userAgent))
			{
				return true;
			}

			if (!userAgent.StartsWith("Quaratia RP", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			if (userAgent.StartsWith("Quaratia RP 8", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			if (userAgent.StartsWith("Quaratia RP 9", StringComparison.OrdinalIgnoreCase))
			{
				var match = _buildNumRegex.Match(userAgent);
				if (!match.Success)
				{
					return false;
				}

				var buildStr = match.Groups[1].Value;
				var success = Int32.TryParse(buildStr, out int buildNum);
				// Builds below 3635 are patched; a number that does not parse is not.
				if (success && buildNum < 3635)
				{
					// 3655 known to be OK, 3635-3654 presumed OK
					return true;
				}
			}


			return false;
		}

		private static async Task<Stream> TryPatchMultipartFormDataBoundary(HttpRequest request)
		{
			// This approach totally sucks!  Unfortunately it's the only way to find and modify the boundary data as of Feb 2022.
			// break out the boundary and see if the last boundary terminator is patched
			var contentType = request.GetTypedHeaders().ContentType;
			if (contentType == null) return request.Body;
			var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
			// Expected tail is boundary + "--\r\n". For boundary "xyz" the body must end with
			// "xyz--\r\n".
			var lastBoundaryReference = boundary + BoundaryTerminator + LineFeed;

			byte[] rawBytes;
			// The whole body is buffered in memory to inspect its end.
			byte[] bytes = await GetRawBodyBytesAsync(request);
			rawBytes = bytes;
			for (int i = 0; i < lastBoundaryReference.Length; i++)
			{
				var lastBoundaryChar = lastBoundaryReference[i];
				// Each byte is read as a char, so the comparison only works for ASCII boundaries.
				// A body shorter than the tail gives a negative index.
				var readChar = (char) rawBytes[(rawBytes.Length - lastBoundaryReference.Length) + i];
				if (lastBoundaryChar != readChar)
				{
					var outputStream = new MemoryStream();
					var writer = new BinaryWriter(outputStream);
					writer.Write(rawBytes);
					// Steps back two bytes from the end and writes "--\r\n" there, overwriting the
					// final two bytes and adding two.
					writer.Seek(BoundaryTerminatorPositionOffset, SeekOrigin.Current);
					writer.Write(PatchBytes);
					writer.Flush();
					return outputStream;
				}
			}

			Log.Warn("Unnecessary patching attempted: " + request.Path);
			// The body already ends correctly; the request stream has been read to the end, so the
			// buffered bytes are handed on unchanged.
			return new MemoryStream(rawBytes);
		}

		private static async Task<byte[]> GetRawBodyBytesAsync(HttpRequest request)
		{
			using (MemoryStream ms = new MemoryStream(2048))
			{
				await request.Body.CopyToAsync(ms);
				return ms.ToArray();
			}
		}
	}
}
