/*
 * Returns the chemistry chapter list for a class number as the string produced by
 * SyllabusPathJson.Build. Chemistry chooses among three sets: a senior set for classes 11 and up,
 * a set for 9 and 10, and an inline introductory set for everything lower. Each set is a fixed
 * sequence of Ch calls, one per chapter, whose first argument is the chapter title and whose
 * remaining arguments are its topics. The order of the Ch arguments is the order passed to Build,
 * so reordering them changes the output.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static partial class SyllabusPathDetailScience
{
    /// <summary>
    /// Uses the same top-down thresholds as the other subject selectors. For example, classNum 12
    /// gives Chemistry1112, and 9 gives Chemistry910. 8 or below, including 0 and negatives, gives
    /// the three chapters built inline below.
    /// </summary>
    static string Chemistry(int classNum) => classNum >= 11 ? Chemistry1112() : classNum >= 9 ? Chemistry910() : SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Matter and Its Nature", "States of matter", "Elements, compounds, mixtures", "Solutions", "Concentration"),
        SyllabusPathJson.Ch("Atomic Structure", "Electrons, protons, neutrons", "Electronic configuration", "Valency", "Periodic table trends"),
        SyllabusPathJson.Ch("Chemical Reactions", "Balancing equations", "Types of reactions", "Energy changes", "Rate of reaction intro"));

    static string Chemistry910() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Chemical Reactions and Equations", "Writing and balancing", "Types of reactions", "Oxidation-reduction", "Effects in daily life"),
        SyllabusPathJson.Ch("Acids, Bases and Salts", "Indicators and pH", "Neutralisation", "Strong vs weak", "Important salts and uses"),
        SyllabusPathJson.Ch("Metals and Non-metals", "Physical and chemical properties", "Reactivity series", "Ionic bonding", "Corrosion and alloys"),
        SyllabusPathJson.Ch("Carbon and Its Compounds", "Covalent bonding", "Homologous series", "Functional groups", "Ethanol, ethanoic acid", "Soaps vs detergents"),
        SyllabusPathJson.Ch("Periodic Classification", "Mendeleev's table", "Modern periodic law", "Trends in properties", "Valency and atomic size"));

    /// <summary>
    /// The largest chemistry set, nine chapters, is used for every classNum of 11 or more, since no
    /// upper bound is checked.
    /// </summary>
    static string Chemistry1112() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Some Basic Concepts", "Mole concept", "Stoichiometry", "Empirical and molecular formula", "Concentration terms"),
        SyllabusPathJson.Ch("Atomic Structure", "Bohr model", "Quantum numbers", "Electronic configuration", "Aufbau, Pauli, Hund rules"),
        SyllabusPathJson.Ch("Chemical Bonding", "Ionic and covalent bonds", "VSEPR theory", "Hybridisation", "Molecular orbital theory intro"),
        SyllabusPathJson.Ch("States of Matter", "Gas laws", "Ideal gas equation", "Liquids: vapour pressure", "Solids: packing"),
        SyllabusPathJson.Ch("Thermodynamics", "Enthalpy changes", "Hess law", "Entropy", "Gibbs free energy"),
        SyllabusPathJson.Ch("Equilibrium", "Chemical equilibrium", "Le Chatelier principle", "Ionic equilibrium", "pH, buffers, solubility product"),
        SyllabusPathJson.Ch("Redox and Electrochemistry", "Oxidation number", "Electrochemical cells", "Nernst equation", "Electrolysis"),
        SyllabusPathJson.Ch("Organic Chemistry", "IUPAC nomenclature", "Isomerism", "Reaction mechanisms", "Hydrocarbons", "Biomolecules"),
        SyllabusPathJson.Ch("Inorganic Chemistry", "p-Block elements", "d- and f-Block elements", "Coordination compounds", "Metallurgy"));
}
