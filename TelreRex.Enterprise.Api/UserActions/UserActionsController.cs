/*
 * Answers an admin's POST with user actions journal entries in API form. The request's optional
 * fields become filters on the repository query, the matching entries are read, and each is
 * converted with the video servers' titles and components descriptions. One ErrorsList backs both
 * reporters. Problems found while querying end the request with the error result before any
 * conversion, and entries the converter gives null for are left out.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.SDK.API.UserActionsApi;
using UserAction = TelreRex.Enterprise.SDK.API.UserActionsApi.UserAction;

namespace TelreRex.Enterprise.Api.UserActions {

	/// <summary>
	/// Reads the users actions journal of the video servers, for admins.
	/// </summary>
	[ApiController]
	[Authorize( AuthenticationSchemes = "Bearer" )]
	[Route( "api/[controller]" )]
	public sealed class UserActionsController : ControllerBase {
		private readonly IUserActionsRepository _repository;
		private readonly ITitlesCache<VideoServerId> _titlesCache;
		private readonly IVideoServersComponentsDescriptionsCache _componentsDescriptionsCache;
		private readonly IWebApiReportersFactory _reportersFactory;

		public UserActionsController( IUserActionsRepository repository, ITitlesCache<VideoServerId> titlesCache, IVideoServersComponentsDescriptionsCache componentsDescriptionsCache, ITypedWebApiReportersFactory<UserActionsController> reportersFactory ) {
			_repository = repository;
			_titlesCache = titlesCache;
			_componentsDescriptionsCache = componentsDescriptionsCache;
			_reportersFactory = reportersFactory;
		}

		[HttpPost]
		[Authorize( Policy = "AdminRoleRequirements" )]
		public async Task<ActionResult<IReadOnlyList<UserAction>>> GetUserActionsAsync( [FromBody][BindRequired] GetUserActionsRequest request, CancellationToken cancellationToken ) {
			var errors = new ErrorsList();
			using IQueryBuilderReporter reporter = _reportersFactory.CreateQueryBuilderReporter( errors );
			// The repository calls the lambda with its filter builder, so BuildFilter alone
			// decides which filters the query gets.
			var actions = await _repository.GetAllAsync( builder => BuildFilter( request, builder ), reporter, cancellationToken );
			if ( errors.HasErrors )
				return errors.BuildResult();

			// Conversion reports through this second reporter into the same errors list.
			using var convertReporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>( errors );
			var converter = new UserActionsConverter( _titlesCache, _componentsDescriptionsCache );
			// Capacity is the number of entries read, the most the result can hold, since entries
			// that give null are skipped.
			var result = new List<UserAction>( actions.Count );
			foreach ( var action in actions ) {
				// Entries convert one at a time, each awaited before the next, so the result keeps
				// the repository's order.
				if ( await converter.ConvertOrNull( action, convertReporter, cancellationToken ) is UserAction converted )
					result.Add( converted );
			}

			return Ok( result );
		}

		/// <summary>
		/// Adds a filter for each request field that is present, so a request with every field
		/// empty adds none and the query is unfiltered. UserId and UserName can both be set, and
		/// then both user filters are added.
		/// </summary>
		private static void BuildFilter( GetUserActionsRequest request, IUserActionsFilterBuilder builder ) {
			if ( request.Start.HasValue )
				builder.FilterByStart( request.Start.Value );
			if ( request.End.HasValue )
				builder.FilterByEnd( request.End.Value );
			if ( request.ServerId is not null )
				builder.FilterByServer( request.ServerId );
			if ( request.UserId.HasValue )
				builder.FilterByUser( request.UserId.Value );
			if ( request.UserName is not null )
				builder.FilterByUser( request.UserName );
			if ( request.Address is not null )
				builder.FilterByAddress( request.Address );
		}
	}

}
