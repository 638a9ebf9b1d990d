namespace TallaLor.Installer.Maintenance;

/// <summary>The Windows uninstall entry of an installed product and the shortcuts that belong to it.</summary>
public interface IProductRegistration
{
    void Register(ProductRecord record, long installedBytes);
    /// <summary>Throws when an existing entry belongs to another installation.</summary>
    void Validate(ProductRecord record);
    void Remove(ProductRecord record);
}
