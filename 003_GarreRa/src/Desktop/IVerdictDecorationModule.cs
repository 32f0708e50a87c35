namespace GarreRa.Desktop;

/// <summary>A decoration module that builds its content into a layout slot.</summary>
internal interface IVerdictDecorationModule
{
    string Id { get; }

    /// <summary>
    /// Context and slot are passed by readonly reference, and implementations cannot replace them.
    /// </summary>
    VerdictModuleInstance Build(in VerdictModuleBuildContext context, in VerdictRect slot);
}
