/*
 * Builds the Router by hand: it scans the app assembly for routable pages and renders each matched
 * route through RouteView. The sequence numbers 0 to 5 must stay fixed per position for render
 * diffing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace SoundManager.Components
{
	public class Routes : ComponentBase
	{
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<Router>(0);
			builder.AddComponentParameter(1, "AppAssembly", typeof(MauiProgram).Assembly);
			builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
			{
				found.OpenComponent<RouteView>(3);
				found.AddComponentParameter(4, "RouteData", routeData);
				// A null default layout means pages render bare unless they declare their own
				// layout.
				found.AddComponentParameter(5, "DefaultLayout", (Type)null);
				found.CloseComponent();
			}));
			builder.CloseComponent();
		}
	}
}
