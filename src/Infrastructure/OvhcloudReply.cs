using System.Net;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure;

/// <summary>An answer of the platform in the 2xx range, with the body as the platform sent it,
/// decoded by the caller on its own wire DTO.</summary>
internal sealed record OvhcloudReply(HttpStatusCode Status, string Text);
