/*
 * Serves status data under api/status: license details, enabled feature names, build version
 * information and the service's own time. The class requires Bearer authentication by default. The
 * features and versionInfo actions opt out with AllowAnonymous, license adds the admin policy, and
 * time adds the deny-anonymous policy. For the license, a forced check reports errors into a list;
 * those errors are deduplicated, attached to the license info read afterwards, and the domain
 * record is mapped to the SDK type by Convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.FeatureManagement;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.SDK.API.StatusApi;
using TelreRex.Enterprise.SDK.API.VersionInfoApi;
using LicenseInfo = TelreRex.Enterprise.SDK.API.StatusApi.LicenseInfo;

namespace TelreRex.Enterprise.Api.General;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public sealed class StatusController : ControllerBase
{
    private readonly IFeatureManager _featureManager;
    private readonly ILicenseInformer _licenseInformer;
    private readonly IAppInformation _appInformation;
    private readonly ILocalTimeService _timeService;
    private readonly IWebApiReportersFactory _reportersFactory;

    public StatusController(IFeatureManager featureManager, 
        ILicenseInformer licenseInformer,
        IAppInformation appInformation,
        ILocalTimeService timeService,
        ITypedWebApiReportersFactory<StatusController> reportersFactory)
    {
        this._featureManager = featureManager;
        this._licenseInformer = licenseInformer;
        this._appInformation = appInformation;
        this._timeService = timeService;
        this._reportersFactory = reportersFactory;
    }

    [HttpGet("license")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<LicenseInfo>> GetLicenseInfo(CancellationToken cancellationToken)
    {
        var errors = new ErrorsList(16);
        using var reporter = this._reportersFactory.CreateGuardantErrorReporter(errors);
        // The check runs before the info is read, so anything it reports is already in errors when
        // they are attached on the next line.
        this._licenseInformer.ForceLicenseChecking(reporter);
        // The with expression copies the record and replaces only Errors. Distinct keeps one copy
        // of an error that was reported twice.
        var info = await this._licenseInformer.GetLicenseInfoAsync(cancellationToken) with { Errors = errors.GetErrors().Distinct().ToList() };
        return Ok(Convert(info));
    }

    [HttpGet("features")]
    [AllowAnonymous]
    public async Task<ActionResult<IReadOnlyList<string>>> GetFeaturesList(CancellationToken cancellationToken)
    {
        var result = new List<string>();

        // WithCancellation applies the request token to the name enumeration only; IsEnabledAsync
        // below is not given it.
        await foreach(var feature in this._featureManager.GetFeatureNamesAsync().WithCancellation(cancellationToken))
        {
            // Only enabled features are returned. If none are enabled, the result is an empty
            // list, not an error.
            if (await this._featureManager.IsEnabledAsync(feature))
            {
                result.Add(feature);    
            }
        }
        
        return Ok(result);
    }

    /// <summary>
    /// The arguments are positional, so their order must match the SDK LicenseInfo constructor.
    /// </summary>
    internal static LicenseInfo Convert(Domain.System.LicenseInfo info) => 
        new(info.IsDemo, info.MaxChannelsCount, info.UsedChannelsCount, info.MaxReservedChannelsCount, info.UserActionsLogging, info.EventsHandling, info.Errors);

    [HttpGet("versionInfo")]
    [AllowAnonymous]
    public ActionResult<VersionInfo> GetVersionInfo()
    {
        // The values are copied straight from the app information, with no authentication needed.
        var info = new VersionInfo(
            this._appInformation.ProductVersion,
            this._appInformation.BuildTime, 
            this._appInformation.Branch, 
            this._appInformation.Hash);
        return Ok(info);
    }
    
    [HttpGet("time")]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public ActionResult<DateTime> GetTime()
    {
        // Returns the service's own local time, which is separate from the per-server times used
        // for NVR tokens.
        return Ok(this._timeService.GetOwnTime());
    }
}
