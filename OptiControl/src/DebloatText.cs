namespace OptiControl;

/// <summary>Texts of the debloat page: the scope named in the confirmations and a run's outcome.</summary>
internal static class DebloatText
{
    extension(DebloatScope scope)
    {
        /// <summary>What the removal reaches in the chosen scope.</summary>
        public string Display() => scope == DebloatScope.NewUsers
            ? "Zakres: pakiety przygotowane dla nowych kont Windows (wymaga administratora). Istniejące konta zachowają swoje aplikacje."
            : "Zakres: tylko bieżące konto Windows. Inne konta pozostają bez zmian.";
    }

    extension(DebloatRun run)
    {
        /// <summary>One line per package: its title, the state read back after removal and the reason.</summary>
        public string Text => string.Join("\r\n", run.Entries.Select(entry =>
            (DebloatService.Catalog.FirstOrDefault(s => s.Name.Equals(entry.Package.Name, StringComparison.OrdinalIgnoreCase))?.Title ?? entry.Package.Name)
            + " — " + entry.State switch
            {
                "Removed" => "usunięto",
                "Skipped" => "pominięto",
                "Unconfirmed" => "nie potwierdzono usunięcia",
                _ => entry.State
            } + (entry.Detail.Length > 0 ? ": " + entry.Detail : "")));
    }
}
