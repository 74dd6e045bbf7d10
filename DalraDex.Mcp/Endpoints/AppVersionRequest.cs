using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// A request about one application's version in a folder.
/// </summary>
/// <param name="Folder">The folder holding the application's files.</param>
/// <param name="App">The application's id.</param>
/// <param name="Label">A label for one of the application's versions.</param>
/// <param name="Set">The name of one of the application's version sets.</param>
public sealed record AppVersionRequest(
	string Folder,
	string App,
	string? Label = null,
	string? Set = null
);
