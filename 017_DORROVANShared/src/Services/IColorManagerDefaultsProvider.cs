using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Services;

/// <summary>
/// Platform-owned default folders and colours for a new project's colour manager. The host
/// registers it; without one CatalogService applies its built-in defaults.
/// </summary>
public interface IColorManagerDefaultsProvider
{
    void ApplyDefaults(ColorManagerData colorManagerData);
}
