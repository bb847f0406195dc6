using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObbeLio.Core;

/// <summary>A file already uploaded to the backend, ready to attach on save.</summary>
/// <param name="Token">The token that stands for the uploaded file.</param>
/// <param name="Name">The original file name, for display.</param>
/// <param name="Kind">The kind of file, such as <c>image</c>, <c>video</c> or <c>file</c>.</param>
/// <param name="Size">Bytes.</param>
public sealed record CatalogueUpload(string Token, string Name, string Kind, long Size);

/// <summary>
/// A save the user has confirmed, sent to the backend. It carries the <see
/// cref="Revision"/> seen on load.
/// </summary>
public sealed record CatalogueSave(CatalogueProductValues Values, string? Revision = null);

/// <summary>The product the backend's create or edit endpoint returns.</summary>
public sealed record CatalogueSaved(long Id, string Revision, string Message);

/// <summary>The decision the user reached about a save.</summary>
/// <param name="Confirmed"><c>true</c> when a save went through.</param>
/// <param name="Product">The saved product.</param>
/// <param name="Cancelled"><c>true</c> when the edit was cancelled.</param>
public sealed record CatalogueOperation(bool Confirmed, CatalogueSaved? Product, bool Cancelled = false);
