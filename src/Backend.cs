using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeZa.Core;

/// <summary>
/// Tout ce qui se dit avec le serveur. Requêtes construites ici sans rien envoyer — le
/// réseau, l'attente de l'utilisateur et l'interface, c'est la plateforme qui prend le
/// relais.
/// </summary>
public static class Backend
{
    /// <summary>
    /// Le serveur à qui l'application parle. Un réglage, pour pouvoir en changer
    /// sans recompiler.
    /// </summary>
    public static Uri BaseUrl { get; set; } = new("https://backend.example/");

    /// <summary>
    /// Clé publique Supabase — pas un secret : elle identifie le projet et l'application,
    /// rien de plus. Envoyée avec chaque requête.
    /// </summary>
    public const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>L'application qui se présente au serveur.</summary>
    public const string App = "albeza";

    public static HttpRequestMessage Request(string path, string? query, object body, string? token = null)
    {
        // BaseUrl must end with a slash and paths must not start with one, or the relative Uri
        // would drop or replace path segments.
        var uri = new Uri(BaseUrl, path + (query is null ? "" : "?" + query));
        var msg = new HttpRequestMessage(HttpMethod.Post, uri);
        msg.Headers.Add("apikey", PublishableKey);
        if (token is not null)
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serialising with the runtime type keeps the fields of anonymous objects and records; the
        // declared type object would lose them.
        msg.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8);
        msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return msg;
    }

    /// <summary>
    /// Les champs nuls ne sont pas envoyés et les accents restent tels quels.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static HttpRequestMessage Login(string email, string password) =>
        Request("auth/v1/token", "grant_type=password", new { email, password });

    public static HttpRequestMessage Refresh(string refreshToken) =>
        Request("auth/v1/token", "grant_type=refresh_token", new { refresh_token = refreshToken });

    /// <summary>
    /// Renvoyer le code d'un compte pas encore confirmé — ce que le tout nouvel
    /// inscrit fait s'il a fermé la fenêtre ou si le code n'est pas arrivé.
    /// </summary>
    public static HttpRequestMessage Resend(string email) =>
        Request("auth/v1/resend", null, new { type = "signup", email });

    /// <summary>
    /// Le code reçu par mail — type "signup" : confirmer ce compte, pas le récupérer
    /// (celui-là, c'est "recovery"). Renvoie une session, pas un mail de confirmation.
    /// </summary>
    public static HttpRequestMessage Verify(string email, string code) =>
        Request("auth/v1/verify", null, new { type = "signup", email, token = code });

    public static HttpRequestMessage Logout(string token) =>
        Request("auth/v1/logout", null, new { }, token);

    /// <summary>
    /// Simple lecture de la fiche de cet appareil — seule sa date de retrait est demandée.
    /// </summary>
    public static HttpRequestMessage DeviceRow(string id, string token)
    {
        // The id is escaped because it is placed into a PostgREST eq filter in the query string.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUrl, "rest/v1/macs?select=retire_le&id=eq." + Uri.EscapeDataString(id)));
        request.Headers.Add("apikey", PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public static bool? RowSaysRemoved(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            // An empty array means no row matches this device id, which is reported as removed.
            if (doc.RootElement.GetArrayLength() == 0) return true;
            // Removed only when retire_le exists and is not null; null from this method means the
            // answer could not be read.
            return doc.RootElement[0].TryGetProperty("retire_le", out var removed) && removed.ValueKind != JsonValueKind.Null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// L'appel de vérification de licence à la connexion — les paramètres portent
    /// exactement les noms attendus par la fonction du serveur.
    /// </summary>
    public static HttpRequestMessage Licence(string token, bool newLogin, IDeviceInfo device, string? key = null) =>
        Request("rest/v1/rpc/verifier_licence_app", null,
            new LicenceBody(App, device.Hash, device.Name, device.AppVersion, device.OsVersion, newLogin, key), token);

    /// <summary>
    /// Les erreurs de ce projet donnent un code stable dans "error_code" — le
    /// texte, lui, peut changer.
    /// </summary>
    public static string? ErrorCode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Returns null for non-object bodies, such as arrays, or for a non-string error_code,
            // rather than throwing.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error_code", out var c)
                && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Nommés pour correspondre aux noms de propriétés JSON attendus par le serveur —
    /// avec ces minuscules et ce tiret bas, un changement de nom en C# casserait
    /// la convention du serveur.
    /// </summary>
    public sealed record LicenceBody(
        string p_app, string p_device_hash, string p_name,
        string p_app_version, string p_os_version,
        bool p_nouvelle_connexion, string? p_cle);

    public sealed class SessionBody
    {
        public string access_token { get; set; } = "";
        public string refresh_token { get; set; } = "";
        public double? expires_in { get; set; }
        public UserBody? user { get; set; }

        public sealed class UserBody
        {
            public string? id { get; set; }
            public string? email { get; set; }
            public MetaBody? user_metadata { get; set; }
        }

        public sealed class MetaBody
        {
            public string? prenom { get; set; }
        }
    }

    public sealed class LicenceAnswer
    {
        public bool ok { get; set; }
        public string? plan { get; set; }
        public string? raison { get; set; }
        public int? max_macs { get; set; }
        public string? expires_at { get; set; }
        public string? mac_id { get; set; }
        public string? licence_id { get; set; }
        public string? cle { get; set; }
        public string? version_min { get; set; }
        public string? app_de_la_cle { get; set; }
    }
}

/// <summary>
/// Empreinte d'un appareil — SHA-256 du sel suivi de l'identifiant brut.
/// </summary>
public static class Device
{
    /// <summary>
    /// Changing this salt changes every fingerprint, so the server would no longer recognise
    /// already registered devices.
    /// </summary>
    public const string Salt = "cleanmochi-v1:";

    /// <summary>
    /// L'empreinte en hexadécimal minuscule.
    /// </summary>
    public static string Fingerprint(string raw) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Salt + raw))).ToLowerInvariant();
}
