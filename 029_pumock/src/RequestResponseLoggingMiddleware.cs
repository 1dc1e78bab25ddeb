/*
 * Logs each HTTP request body and response body around the rest of the pipeline. It buffers the
 * request so it can be read and rewound for model binding, swaps the response stream for a memory
 * stream so the written output can be read back, then copies that output to the real stream.
 */
using garretec.log;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Threading.Tasks;


namespace pu_mock
{
    public class RequestResponseLoggingMiddleware
    {
        private readonly RequestDelegate _next;

        public RequestResponseLoggingMiddleware(RequestDelegate next)
        {
            this._next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                Log.Debug($"started handling request: {context.Request.Method} {context.Request.Path}");

                context.Request.EnableBuffering();

                var requestBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
                Log.Debug($"requestBody : {requestBody}");

                // Rewinding is required; without it the controllers would read an already
                // consumed, empty body.
                context.Request.Body.Position = 0;

                var originalBodyStream = context.Response.Body;

                await using var responseBody = new MemoryStream();
                context.Response.Body = responseBody;
                try
                {

                await this._next(context);

                context.Response.Body.Seek(0, SeekOrigin.Begin);
                var text = await new StreamReader(context.Response.Body).ReadToEndAsync();
                Log.Debug($"Response: {context.Response.StatusCode} {text}");

                context.Response.Body.Seek(0, SeekOrigin.Begin);
                await responseBody.CopyToAsync(originalBodyStream);
                }
                finally
                {
                    // Restored in finally so the original stream is back even when a later
                    // component throws; in that case the buffered output is not copied to it.
                    context.Response.Body = originalBodyStream;
                }


                Log.Debug($"finished handling request: {context.Request.Method} {context.Request.Path}");
            }
            catch (Exception ex)
            {
                Log.Debug($"exception handling request: {context.Request.Method} {context.Request.Path} {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                // Rethrown after logging so outer error handling still sees the exception.
                throw;
            }
        }
    }
}
