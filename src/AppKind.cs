namespace AlbeZa.Core;

/// <summary>Les trois registres d'une application.</summary>
public enum AppKind
{
    /// <summary>Messages et conversation, où le mot va au client de chat.</summary>
    Messages,
    /// <summary>Courriel.</summary>
    Email,
    /// <summary>Ni l'un ni l'autre : le mot vaut pour son domaine, pas pour peaufiner le ton.</summary>
    Other,
}
