/*
 * Applies the embed security headers, which allow framing from any site.
 */
using Microsoft.AspNetCore.Builder;


namespace zalledor.Infrastructure {
    public class EmbedSecurityPipeline {
        public void Configure(IApplicationBuilder app) => app.UseEmbedAppSecurityHeaders();
    }
}
