namespace Manor.Setup;

/// <summary>Castellan's uninstall: what it takes away with it.</summary>
internal sealed class UninstallCommand
{
    /// <summary>
    /// The staff this uninstall takes away: those the installed staff.json and this setup's bundle know
    /// that are installed here. A Talvevo from the Microsoft Store is the Store's to remove, not ours.
    /// </summary>
    public static IReadOnlyList<StaffMember> Going(Places places, Bundle? bundle) =>
        Staff.Known(Staff.Installed(places), bundle)
            .Where(m => Staff.IsInstalled(m, places) && !(m.IsTalvevo && TalvevoHere.Find(places).Store))
            .ToList();

    /// <summary>Whether Talvevo is among what goes, so the uninstall asks whether to keep it.</summary>
    public static bool TalvevoGoes(Places places, Bundle? bundle) => Going(places, bundle).Any(m => m.IsTalvevo);
}
