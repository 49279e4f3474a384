/*
 * Holds a Configure method that adds response compression to whatever pipeline it is given.
 */
using Microsoft.AspNetCore.Builder;

namespace zalledor.Middleware
{
	public class CompressionPipeline
	{
		public void Configure(IApplicationBuilder app)
		{
			app.UseResponseCompression();
		}
	}
}
