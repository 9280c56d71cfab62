using System.IO;
using QUARAREL.Device.Catalog;
using QUARAREL.Device.Communication.Windows10;

namespace QUARAREL.Device.CLIConsole;

/// <summary>
/// Resolves and loads the Bluetooth operation catalog, falling back to the embedded default JSON
/// when no catalog file exists.
/// </summary>
public static class OperationCatalogSupport
{
	/// <summary>
	/// Writes the default catalog to disk first so later runs and manual edits use the same file.
	/// </summary>
	internal static BluetoothOperationCatalog LoadCatalogAndWriteIfMissing()
	{
		var catalogPath = GetCatalogLocationPath();
		if (!File.Exists(catalogPath))
		{
			File.WriteAllText(catalogPath, Resources.GetDefaultCatalogJson());
		}
		return CatalogLib.LoadBluetoothOperationCatalog(catalogPath);
	}

	/// <summary>
	/// Never touches disk when the file is missing; the default JSON is parsed in memory instead.
	/// </summary>
	internal static BluetoothOperationCatalog LoadCatalogIfPresentOrDefault()
	{
		var catalogPath = GetCatalogLocationPath();
		return File.Exists(catalogPath)
			? CatalogLib.LoadBluetoothOperationCatalog(catalogPath)
			: LoadCatalogFromJson(Resources.GetDefaultCatalogJson());
	}

	internal static BluetoothOperationCatalog LoadCatalogFromJson(string json)
	{
		return CatalogLib.LoadBluetoothOperationCatalogFromJson(json);
	}

	/// <summary>
	/// A file named "catalog-location" in the working directory overrides the path; its text,
	/// trimmed of spaces and line breaks, is used as the path.
	/// </summary>
	internal static string GetCatalogLocationPath()
	{
		return File.Exists("catalog-location") ? File.ReadAllText("catalog-location").Trim() : "./bluetooth-operation-catalog.json";
	}
}
