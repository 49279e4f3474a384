using System;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace zalledor.Middleware
{
	public static class IntegrationTestingExceptionHandlerExtensions
	{
		/// <summary>
		/// Configure MVC app to return serialized exception information in http 500 responses (if available).
		/// This is necessary because otherwise the integration testing uses the MVC machinery to wrap any exceptions program code
		/// in an HTML "Exception Report", instead of giving the raw exception.  This means that any code/message/stack trace is lost.
		/// <para>
		/// This code must be wrapped in an ENV IS TESTING check.  If it's not, the integration testing will fail since
		/// it expects exceptions which are thrown in test code to be returned as HTML (so it can parse out the error and other
		/// properties).  If we change the integration testing library to use the new end points or configure it to
		/// ignore this behavior we could remove the testing check here.
		/// </para>
		/// </summary>
		public static IApplicationBuilder UseIntegrationTestingExceptionHandler(this IApplicationBuilder app)
		{
			 // The whole response is cleared before the status is set, so headers and body written
			 // before the throw are dropped.
			 return app.UseExceptionHandler(new ExceptionHandlerOptions
			{
				 ExceptionHandler = async ctx =>
					{
						ctx.Response.Clear();
						ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;

						IExceptionHandlerFeature feature = ctx.Features.Get<IExceptionHandlerFeature>();
						Exception exception = feature?.Error;
						// A placeholder exception is sent when none is captured, so the body
						// always holds the same JSON shape.
						SystemUnderTestExceptionInfo serializableExceptionInfo = exception != null
							? new SystemUnderTestExceptionInfo(exception)
							: new SystemUnderTestExceptionInfo(new Exception("Exception handler was called but no exception has been captured."));

						await ctx.Response.WriteAsJsonAsync(serializableExceptionInfo, default(CancellationToken));
					},
			});
		}
	}

	/// <summary>Simple container for exception information so that it can be serialized and deserialized for testing.</summary>
	public class SystemUnderTestExceptionInfo
	{
		/// <summary>
		/// Parameterless constructor lets test code deserialize the JSON back into this type.
		/// </summary>
		public SystemUnderTestExceptionInfo() { }

		/// <summary>Create serialiable instance of exception.</summary>
		internal SystemUnderTestExceptionInfo(Exception exception)
		{
			ArgumentNullException.ThrowIfNull(exception);

			this.Type = exception.GetType().FullName;
			this.Message = exception.Message;
			this.Source = exception.Source;
			this.StackTrace = exception.StackTrace;

			// Recurses down the whole inner-exception chain, one nested object for each level.
			if (exception.InnerException != null)
			{
				this.InnerException = new SystemUnderTestExceptionInfo(exception.InnerException);
			}
		}

		public string Type { get; set; }

		public string Message { get; set; }

		public string Source { get; set; }

		public string StackTrace { get; set; }

		public SystemUnderTestExceptionInfo InnerException { get; set; }
	}
}
