namespace Dalrafen.Abp.ORMCore;

/// <summary>
/// A step that runs once after each <see cref="IDatabaseServices.Initialize"/>, on the services whose
/// client was just created.
/// </summary>
public interface IDbContextApplicationLifecycles
{
    void Initialized(IDatabaseServices databaseServices);
}
