/*
 * Serves an XML description document at api/Discovery/dcms.xml, built by the discovery service for
 * the local IP address the request arrived on. The content can therefore differ per network
 * interface. A missing address or an empty description gives 400, and cancellation gives 204.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Providers;

namespace TelreRex.Enterprise.Api.General
{
    [Route("api/[controller]")]
    [ApiController]
    public class DiscoveryController : ControllerBase
    {
        private readonly IDiscoveryService IDiscoveryService;

        public DiscoveryController(IDiscoveryService iIDiscoveryService)
        {
            IDiscoveryService = iIDiscoveryService;
        }

        [HttpGet("dcms.xml")]
        public async Task<ActionResult> GetSsdpDescriptionAsync(
            CancellationToken cancellationToken)
        {
            // Without a local address no description can be built, so the request is answered with
            // 400.
            var localAddress = HttpContext.Connection.LocalIpAddress;
            if(localAddress is null)
            {
                return BadRequest();
            }

            string xmlDescription;
            try
            {
                xmlDescription = await IDiscoveryService.TryGetXmlDescriptionAsync(localAddress, cancellationToken);
            }
            catch(OperationCanceledException)
            {
                return NoContent();
            }

            if(string.IsNullOrEmpty(xmlDescription))
            {
                return BadRequest();
            }

            // ContentResult sends the raw XML with a text/xml type, bypassing content negotiation.
            return new ContentResult()
            {
                ContentType = "text/xml",
                Content = xmlDescription,
                StatusCode = StatusCodes.Status200OK
            };
        }
    }
}
