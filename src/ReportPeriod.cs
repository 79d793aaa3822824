namespace AlbeZa.Core;

/// <summary>Les périodes du bilan.</summary>
public enum ReportPeriod { Day, Week, Month, Year }
