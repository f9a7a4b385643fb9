/*
 * Returns ICSE class 10 physics, chemistry or biology syllabus JSON for a subject name, and null
 * for any other class or subject. Resolve picks one of three builder methods by keyword. Each
 * builder passes its chapters through SyllabusPathBookJson with four explicit topics apiece, so
 * Bk's default topics never apply here.
 */
namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>ICSE Class 10 physics, chemistry and biology.</summary>
internal static class SyllabusPathBooksIcse
{
    public static string? Resolve(int classNum, string subject)
    {
        // Matching is case-insensitive because every test runs on this lowercased copy; a null
        // subject throws here.
        var s = subject.ToLowerInvariant();

        // Physics matches only a name that names neither chemistry nor biology. So "Physics and
        // Chemistry" fails this test and the chemistry test, and with no "biology" in it reaches
        // the final null. A matched keyword with a class other than 10 returns null at once rather
        // than trying the later tests.
        if (s.Contains("physics") && !s.Contains("chemistry") && !s.Contains("biology"))
            return classNum == 10 ? Physics10() : null;

        // Chemistry is blocked only by physics, so "Chemistry and Biology" resolves here as
        // chemistry, not biology; for class 9 the same name returns null from this branch.
        if (s.Contains("chemistry") && !s.Contains("physics"))
            return classNum == 10 ? Chemistry10() : null;

        // Biology has no exclusions, so "Physics and Biology", rejected by both tests above, ends
        // up here.
        if (s.Contains("biology"))
            return classNum == 10 ? Biology10() : null;

        return null;
    }

    static string Physics10() => SyllabusPathBookJson.Book(
        SyllabusPathBookJson.Bk("Force, Work, Power and Energy",
            "Turning forces", "Centre of gravity", "Work and energy", "Power and machines"),
        SyllabusPathBookJson.Bk("Light",
            "Refraction through lenses", "Lens formula", "Magnification", "Spectrum and scattering"),
        SyllabusPathBookJson.Bk("Sound",
            "Wave nature", "Echo and resonance", "Loudness and pitch", "Applications"),
        SyllabusPathBookJson.Bk("Electricity and Magnetism",
            "Ohm's law", "Resistance combinations", "Heating effect", "Electromagnetism"),
        SyllabusPathBookJson.Bk("Heat",
            "Temperature scales", "Specific and latent heat", "Thermal expansion", "Heat transfer"),
        SyllabusPathBookJson.Bk("Modern Physics",
            "Radioactivity", "Nuclear energy", "Electronics intro", "Applications"));

    static string Chemistry10() => SyllabusPathBookJson.Book(
        SyllabusPathBookJson.Bk("Periodic Table",
            "Periodic properties", "Groups and periods", "Metallic character", "Atomic structure link"),
        SyllabusPathBookJson.Bk("Chemical Bonding",
            "Ionic bond", "Covalent bond", "Coordinate bond", "Properties of compounds"),
        SyllabusPathBookJson.Bk("Acids, Bases and Salts",
            "pH scale", "Neutralisation", "Important salts", "Titration basics"),
        SyllabusPathBookJson.Bk("Mole Concept",
            "Relative atomic mass", "Avogadro number", "Stoichiometry", "Empirical formula"),
        SyllabusPathBookJson.Bk("Electrolysis",
            "Faraday's laws", "Electroplating", "Refining of copper", "Applications"),
        SyllabusPathBookJson.Bk("Organic Chemistry",
            "Hydrocarbons", "Functional groups", "Isomerism", "Ethanol and ethanoic acid"),
        SyllabusPathBookJson.Bk("Metallurgy",
            "Extraction of metals", "Alloys", "Corrosion", "Reactivity series applications"));

    static string Biology10() => SyllabusPathBookJson.Book(
        SyllabusPathBookJson.Bk("Cell Division",
            "Mitosis", "Meiosis", "Significance", "Cancer basics"),
        SyllabusPathBookJson.Bk("Genetics",
            "Mendel's laws", "Sex-linked inheritance", "Variation", "Mutation intro"),
        SyllabusPathBookJson.Bk("Human Evolution",
            "Evidence of evolution", "Human ancestors", "Adaptation", "Speciation"),
        SyllabusPathBookJson.Bk("Photosynthesis",
            "Structure of leaf", "Light and dark reactions", "Factors affecting", "Experiments"),
        SyllabusPathBookJson.Bk("Respiration",
            "Aerobic and anaerobic", "Human respiratory system", "Gaseous exchange", "Disorders"),
        SyllabusPathBookJson.Bk("Excretion",
            "Kidney structure", "Nephron", "Dialysis", "Skin and lungs in excretion"),
        SyllabusPathBookJson.Bk("Coordination",
            "Nervous system", "Endocrine glands", "Hormones", "Feedback mechanism"),
        SyllabusPathBookJson.Bk("Reproduction",
            "Human reproductive system", "Reproductive health", "Population control", "STD awareness"),
        SyllabusPathBookJson.Bk("Ecosystem",
            "Food chains", "Energy flow", "Pollution", "Conservation"));
}
