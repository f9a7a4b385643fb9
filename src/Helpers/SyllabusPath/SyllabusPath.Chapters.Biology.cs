/*
 * Supplies the biology chapter lists used by the science syllabus lookup. Biology picks one of
 * three fixed chapter sets by class number. Each set is a run of Ch calls, with the chapter title
 * first and its topics after, handed to SyllabusPathJson.Build, whose string is returned as is.
 * Nothing is cached, so every call rebuilds the string.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static partial class SyllabusPathDetailScience
{
    /// <summary>
    /// Bands are tested from the top down, so only lower bounds matter. 11 and above, including 12
    /// or any larger number, takes the senior set, and 9 or 10 takes the middle set. Anything below
    /// 9, zero and negatives included, gets the three chapters built inline here. For example,
    /// classNum 10 fails the first test and passes the second, giving Biology910.
    /// </summary>
    static string Biology(int classNum) => classNum >= 11 ? Biology1112() : classNum >= 9 ? Biology910() : SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Cell and Tissues", "Plant and animal cell", "Cell organelles", "Types of tissues", "Organ systems"),
        SyllabusPathJson.Ch("Diversity in Living World", "Classification", "Five kingdoms", "Binomial nomenclature", "Adaptation"),
        SyllabusPathJson.Ch("Human Health", "Nutrition and disease", "Hygiene", "Immunity", "Common diseases"));

    static string Biology910() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Life Processes", "Nutrition", "Respiration", "Transportation", "Excretion"),
        SyllabusPathJson.Ch("Control and Coordination", "Nervous system", "Reflex action", "Plant hormones", "Endocrine system intro"),
        SyllabusPathJson.Ch("How do Organisms Reproduce?", "Asexual methods", "Sexual reproduction in plants", "Human reproduction", "Reproductive health"),
        SyllabusPathJson.Ch("Heredity and Evolution", "Mendel's laws", "Inherited traits", "Sex determination", "Evolution theories"),
        SyllabusPathJson.Ch("Our Environment", "Ecosystem", "Food web", "Ozone depletion", "Waste management"),
        SyllabusPathJson.Ch("Management of Natural Resources", "Forests and wildlife", "Water resources", "Coal and petroleum", "Sustainable practices"));

    static string Biology1112() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Reproduction", "Asexual and sexual reproduction", "Human reproduction", "Reproductive health", "Medical termination and STDs"),
        SyllabusPathJson.Ch("Genetics and Evolution", "Mendelian genetics", "Chromosome theory", "Molecular basis of inheritance", "Evolution: Darwin and modern synthesis"),
        SyllabusPathJson.Ch("Biology and Human Welfare", "Health and disease", "Immunity and vaccination", "Microbes in household and industry", "Biocontrol agents"),
        SyllabusPathJson.Ch("Biotechnology", "Principles of biotechnology", "Tools: restriction enzymes, vectors", "PCR and applications", "GM crops and ethics"),
        SyllabusPathJson.Ch("Ecology", "Organisms and populations", "Ecosystem structure", "Biodiversity and conservation", "National parks and hotspots"));
}
