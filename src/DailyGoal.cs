namespace AlbeZa.Core;

/// <summary>
/// L'objectif du jour : un nombre de mots, un chiffre qu'on met en face de soi.
/// </summary>
public static class DailyGoal
{
    public const int Words = 1000;

    public const string Count = "mots dictés aujourd'hui";

    /// <summary>Le texte sous le compteur quand l'objectif va avec.</summary>
    public static string Goal => $"Ton objectif du jour : {StatsText.Number(Words)} mots";
}
