// Stand-in for nopCommerce (not its source): language entity (Nop.Core.Domain.Localization).
namespace Nop.Core.Domain.Localization;

/// <summary>A store language.</summary>
public class Language : BaseEntity
{
    public string Name { get; set; }

    /// <summary>Culture name, e.g. "fi-FI".</summary>
    public string LanguageCulture { get; set; }

    /// <summary>Two-letter code, e.g. "fi".</summary>
    public string UniqueSeoCode { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

/// <summary>Marks an entity whose properties may have per-language values.</summary>
public interface ILocalizedEntity
{
}
