namespace BellaLio.App.Helpers;

public static class WebLinks
{
    public const string SiteBase = "https://bellalio.example";
    /// <summary>Páginas da app / hub (formulários, contacto, utilizadores).</summary>
    public const string PagesBase = "https://edu.bellalio.example";

    public const string VisitWebsite = "https://bellalio.example";
    public const string Contact = "https://edu.bellalio.example/contact.html";
    public const string SignUpNewUser = "https://edu.bellalio.example/signup.html";
    public const string Apps = "https://edu.bellalio.example/apps.html";
    public const string Tools = "https://edu.bellalio.example/tools.html";
    public const string About = "https://edu.bellalio.example/about.html";
    /// <summary>
    /// Página de privacidade, termos e cookies (seções <c>#privacy</c>, <c>#terms</c>, <c>#cookies</c>
    /// no mesmo HTML). Mantém <see cref="PrivacyPolicy"/>, <see cref="TermsOfService"/> e
    /// <see cref="Cookies"/> apontando para o mesmo URL com âncora para não quebrar a UI de consentimento.
    /// </summary>
    public const string InfoPage = "https://bellalio.example/pages/info.html";

    /// <summary>Versão lógica do texto legal incluído na app (data civil ISO sem hífens: 2026-08-18).</summary>
    public const string LegalVersion = "20260818";
    /// <summary>
    /// These three share one page and differ only by anchor; the consent UI depends on these exact
    /// URLs.
    /// </summary>
    public const string PrivacyPolicy = InfoPage + "#privacy";
    public const string TermsOfService = InfoPage + "#terms";
    public const string Cookies = InfoPage + "#cookies";

    public const string CodehubBase = "https://codehub.dalridor.example";
    public const string CodehubProjects = "https://codehub.dalridor.example/internship/projects";
    public const string CodehubLearning = "https://codehub.dalridor.example/dashboard";

    /// <summary>Mapeia o fragmento do footer (<c>about#contact</c>, etc.) para a página no site.</summary>
    public static string FooterPage(string hash) => hash switch
    {
        "privacy" => PrivacyPolicy,
        "terms" => TermsOfService,
        "cookies" => Cookies,
        "contact" => Contact,
        "about" => About,
        "apps" => Apps,
        _ => SiteBase + "/"
    };
}
