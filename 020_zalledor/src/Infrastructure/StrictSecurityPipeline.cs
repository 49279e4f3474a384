/*
 * Applies the strict security headers, which deny framing.
 */
using Microsoft.AspNetCore.Builder;


namespace zalledor.Infrastructure {
    public class StrictSecurityPipeline {
        public void Configure(IApplicationBuilder app) => app.UseAppSecurityHeaders();
    }
}
