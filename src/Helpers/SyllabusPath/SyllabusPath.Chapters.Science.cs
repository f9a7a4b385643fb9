/*
 * Maps a class number and a free-text subject name to a syllabus chapter string, or to null when
 * the subject is not recognised. ForClass lowercases the subject and tests substrings in a fixed
 * order. Depending on the match, it dispatches to the Physics, Chemistry or Biology selectors of
 * this partial class, to the two Science & Technology part lists, to the general Science selector,
 * or to the environmental-studies list. Science in turn routes classes 1 to 5 back to Evs. Every
 * list is a sequence of Ch chapter calls passed to SyllabusPathJson.Build, and nothing is stored
 * between calls.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static partial class SyllabusPathDetailScience
{
    /// <summary>
    /// The only public entry point of the class. The subject must be non-null, because the first
    /// step calls ToLowerInvariant on it. Matching is by substring rather than equality, except for
    /// the exact "science" test, so surrounding words do not stop a match. The first branch that
    /// matches wins, which makes the order of the tests below part of the behaviour. A subject
    /// matching nothing, such as "Mathematics", returns null, which callers have to handle.
    /// </summary>
    public static string? ForClass(int classNum, string subject)
    {
        // Lowercasing once with the invariant culture makes every test below case-insensitive and
        // independent of the current culture, so "Physics" and "PHYSICS" match alike.
        var o = subject.ToLowerInvariant();
        // Combined subjects are caught first, before any single-subject test can claim them;
        // otherwise "Physics/Chemistry/Biology" would fail the physics and chemistry tests and
        // land on the biology branch. "General science" qualifies here only when the subject also
        // contains a slash. Without one it falls through to the later Science test, which gives
        // the same result.
        if (o.Contains("physics/chemistry/biology") || (o.Contains("general science") && o.Contains("/")))
            return Science(classNum);
        // Pure physics only: a subject that also names chemistry or biology is left for later
        // branches. For "Physics and Chemistry" this test fails, and the chemistry test fails too
        // because physics is present. No later substring matches either, so ForClass returns null.
        if (o.Contains("physics") && !o.Contains("chemistry") && !o.Contains("biology"))
            return Physics(classNum);
        // Only the presence of physics excludes this branch, so a subject that also names biology
        // is still accepted. For example, "Chemistry & Biology" resolves to Chemistry and never
        // reaches the biology test.
        if (o.Contains("chemistry") && !o.Contains("physics"))
            return Chemistry(classNum);
        // Reached by any remaining subject that mentions biology, including one that also names
        // physics. For example, "Physics and Biology" gets here because the physics test rejected
        // it for containing biology.
        if (o.Contains("biology"))
            return Biology(classNum);
        // This test must come before the broader "science & technology" test, which would also
        // match these names and return the single combined Science list. The subject is passed on
        // in its original case, and SciencePart lowercases it itself.
        if (o.Contains("science & technology part"))
            return SciencePart(classNum, subject);
        // Catch-all for broad science names: "Science & Technology" without "part", a "general
        // science" subject without a slash, or exactly "science". "Social Science" matches none of
        // these, since it is not exactly "science" and contains neither phrase.
        if (o.Contains("science & technology") || o.Contains("general science") || o.Contains("physics/chemistry/biology") || o == "science")
            return Science(classNum);
        // Checked last, so "Environmental Science", which matches none of the science tests above,
        // lands here. A name that also contains "science & technology" would already have gone to
        // Science.
        if (o.Contains("environmental"))
            return Evs(classNum, subject);

        // No branch matched; null marks an unsupported subject, as distinct from an empty chapter
        // list.
        return null;
    }

    /// <summary>
    /// Splits Science &amp; Technology into two halves by looking for "part 1" anywhere in the
    /// subject. Every part subject without that token, e.g. "Science &amp; Technology Part 2", gets
    /// the second half.
    /// </summary>
    static string SciencePart(int classNum, string subject)
        => LowerPart(subject, "part 1") ? SciencePart1() : SciencePart2();

    /// <summary>
    /// Case-insensitive substring test used by SciencePart. Only the subject is lowercased here, so
    /// the token has to be passed already in lowercase, as "part 1" is.
    /// </summary>
    static bool LowerPart(string s, string token) => s.ToLowerInvariant().Contains(token);

    /// <summary>
    /// Classes 1 to 5 get the environmental-studies list, and 6, 7 and 8 each get their own list.
    /// The discard arm sends every other number to Science910: 9 and 10, but also 11, 12, 0 and
    /// negatives. So general science for class 12 yields the Science910 list rather than the senior
    /// Physics or Chemistry sets.
    /// </summary>
    static string Science(int classNum) => classNum switch
    {
        1 or 2 or 3 or 4 or 5 => Evs(classNum, "Environmental Studies"),
        6 => Science6(),
        7 => Science7(),
        8 => Science8(),
        _ => Science910(),
    };

    /// <summary>
    /// First half of the Science &amp; Technology split, covering gravitation, several chemistry
    /// chapters and the first part of life processes.
    /// </summary>
    static string SciencePart1() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Gravitation", "Universal law of gravitation", "Free fall and g", "Mass vs weight", "Thrust and pressure", "Archimedes' principle"),
        SyllabusPathJson.Ch("Periodic Classification", "Dobereiner's triads", "Newlands' law of octaves", "Mendeleev's periodic table", "Modern periodic table trends"),
        SyllabusPathJson.Ch("Chemical Reactions", "Types of reactions", "Balancing equations", "Oxidation and reduction", "Effects of oxidation in daily life"),
        SyllabusPathJson.Ch("Carbon Compounds", "Covalent bonding in carbon", "Homologous series", "Functional groups", "Nomenclature basics"),
        SyllabusPathJson.Ch("Metals and Non-metals", "Physical properties", "Chemical properties of metals", "Reactivity series", "Ionic compounds and corrosion"),
        SyllabusPathJson.Ch("Life Processes in Living Organisms — Part A", "Nutrition in plants", "Nutrition in animals", "Respiration", "Transportation in plants and animals"));

    /// <summary>
    /// Second half, chosen for any part subject lacking "part 1". Its first chapter continues the
    /// life-processes chapter that ends SciencePart1.
    /// </summary>
    static string SciencePart2() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Life Processes — Part B", "Excretion in humans and plants", "Control and coordination", "Nervous system", "Plant hormones"),
        SyllabusPathJson.Ch("Heredity and Evolution", "Mendel's experiments", "Inheritance of traits", "Sex determination", "Evolution and speciation"),
        SyllabusPathJson.Ch("Electricity", "Ohm's law V=IR", "Resistance and resistivity", "Series and parallel circuits", "Heating effect", "Electric power"),
        SyllabusPathJson.Ch("Magnetic Effects of Current", "Magnetic field due to current", "Fleming's left-hand rule", "Electric motor", "Electromagnetic induction", "Domestic circuits"),
        SyllabusPathJson.Ch("Light", "Reflection and refraction", "Lens formula", "Human eye and defects", "Dispersion of light", "Scattering"),
        SyllabusPathJson.Ch("Environment", "Ecosystem components", "Food chains and webs", "Ozone layer", "Waste management", "Sustainable development"));

    /// <summary>
    /// Class 6 list of sixteen chapters; the order written here is the order handed to Build.
    /// </summary>
    static string Science6() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Food: Where Does It Come From?", "Plant and animal sources", "Ingredients and food variety", "Edible plant parts", "Herbivores, carnivores, omnivores"),
        SyllabusPathJson.Ch("Components of Food", "Carbohydrates, proteins, fats", "Vitamins and minerals", "Balanced diet", "Deficiency diseases"),
        SyllabusPathJson.Ch("Fibre to Fabric", "Plant fibres: cotton, jute", "Animal fibres: silk, wool", "Spinning, weaving, knitting", "History of clothing"),
        SyllabusPathJson.Ch("Sorting Materials into Groups", "Observable properties", "Solubility in water", "Transparency", "Grouping objects"),
        SyllabusPathJson.Ch("Separation of Substances", "Handpicking and threshing", "Winnowing and sieving", "Sedimentation and decantation", "Filtration and evaporation"),
        SyllabusPathJson.Ch("Changes Around Us", "Reversible changes", "Irreversible changes", "Expansion and contraction", "Chemical change examples"),
        SyllabusPathJson.Ch("Getting to Know Plants", "Herbs, shrubs, trees", "Root, stem, leaf functions", "Venation types", "Photosynthesis introduction"),
        SyllabusPathJson.Ch("Body Movements", "Human skeleton and joints", "Gait of animals", "Movement in fish, birds, snakes", "Ball and socket joints"),
        SyllabusPathJson.Ch("Living Organisms and Surroundings", "Habitat and adaptation", "Characteristics of living beings", "Biotic and abiotic factors", "Respiration and excretion"),
        SyllabusPathJson.Ch("Motion and Measurement", "Types of motion", "Standard units of length", "Measuring length", "Ancient measurement methods"),
        SyllabusPathJson.Ch("Light, Shadows and Reflections", "Transparent, translucent, opaque", "Shadow formation", "Pinhole camera", "Reflection from plane mirror"),
        SyllabusPathJson.Ch("Electricity and Circuits", "Electric cell and battery", "Open and closed circuit", "Conductors and insulators", "Electric switch"),
        SyllabusPathJson.Ch("Fun with Magnets", "Magnetic and non-magnetic", "Poles of magnet", "Attraction and repulsion", "Making a compass"),
        SyllabusPathJson.Ch("Water", "Sources of water", "Water cycle", "Flood and drought", "Conservation of water"),
        SyllabusPathJson.Ch("Air Around Us", "Composition of air", "Role of oxygen and CO₂", "Wind and air pressure", "Air pollution"),
        SyllabusPathJson.Ch("Garbage In, Garbage Out", "Biodegradable waste", "Non-biodegradable waste", "Composting and recycling", "Waste management"));

    /// <summary>
    /// Class 7 list of seventeen chapters. The "Nutrition in Animals" chapter carries only three
    /// topics, so chapters need not share a topic count.
    /// </summary>
    static string Science7() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Nutrition in Plants", "Modes of nutrition", "Photosynthesis process", "Saprotrophs", "Structure of leaf"),
        SyllabusPathJson.Ch("Nutrition in Animals", "Human digestive system", "Digestion in grass-eating animals", "Feeding in amoeba"),
        SyllabusPathJson.Ch("Heat", "Hot and cold objects", "Measuring temperature", "Transfer of heat", "Insulators and conductors"),
        SyllabusPathJson.Ch("Acids, Bases and Salts", "Natural indicators", "Neutralisation reaction", "Everyday acids and bases", "pH in daily life"),
        SyllabusPathJson.Ch("Physical and Chemical Changes", "Rusting of iron", "Crystallisation", "Burning as chemical change", "Reversible vs irreversible"),
        SyllabusPathJson.Ch("Weather, Climate and Adaptations", "Weather vs climate", "Adaptation to polar regions", "Tropical rainforest", "Migration"),
        SyllabusPathJson.Ch("Winds, Storms and Cyclones", "Air exerts pressure", "High and low pressure", "Thunderstorms and cyclones", "Cyclone safety"),
        SyllabusPathJson.Ch("Soil", "Soil profile and types", "Soil and crops", "Soil erosion and conservation", "Percolation rate"),
        SyllabusPathJson.Ch("Respiration in Organisms", "Why we respire", "Aerobic and anaerobic", "Breathing in animals", "Root respiration"),
        SyllabusPathJson.Ch("Transportation in Animals and Plants", "Circulatory system", "Excretion in animals", "Transport in plants", "Transpiration"),
        SyllabusPathJson.Ch("Reproduction in Plants", "Asexual reproduction", "Sexual reproduction in plants", "Seed dispersal", "Fertilisation"),
        SyllabusPathJson.Ch("Motion and Time", "Slow and fast motion", "Speed = distance/time", "Uniform motion", "Distance-time graph"),
        SyllabusPathJson.Ch("Electric Current and its Effects", "Symbols of circuit", "Heating effect", "Magnetic effect", "Electromagnet"),
        SyllabusPathJson.Ch("Light", "Reflection of light", "Spherical mirrors", "Images by lenses", "Human eye basics"),
        SyllabusPathJson.Ch("Water: A Precious Resource", "Groundwater", "Water management", "Dams and conflicts", "Water harvesting"),
        SyllabusPathJson.Ch("Forests: Our Lifeline", "Forest ecosystem", "Interdependence", "Deforestation effects", "Conservation"),
        SyllabusPathJson.Ch("Wastewater Story", "Sewage and treatment", "Sanitation disease link", "Better housekeeping", "Reuse of wastewater"));

    /// <summary>
    /// Class 8 list of eighteen chapters, reached only through Science for classNum 8.
    /// </summary>
    static string Science8() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Crop Production and Management", "Agricultural practices", "Crop production", "Manure and fertilisers", "Irrigation and storage"),
        SyllabusPathJson.Ch("Microorganisms: Friend and Foe", "Bacteria, fungi, protozoa", "Useful microbes", "Harmful microbes", "Food preservation"),
        SyllabusPathJson.Ch("Synthetic Fibres and Plastics", "Types of synthetic fibres", "Characteristics", "Plastics: thermoplastic/setting", "Environmental impact"),
        SyllabusPathJson.Ch("Materials: Metals and Non-metals", "Physical properties", "Chemical properties", "Reactivity series", "Uses of metals"),
        SyllabusPathJson.Ch("Coal and Petroleum", "Natural resources", "Coal formation", "Petroleum refining", "Conservation of fossil fuels"),
        SyllabusPathJson.Ch("Combustion and Flame", "Combustion conditions", "Types of flame", "Fuel efficiency", "Fire safety"),
        SyllabusPathJson.Ch("Conservation of Plants and Animals", "Biodiversity", "Endemic and exotic", "Wildlife sanctuary", "Red Data Book"),
        SyllabusPathJson.Ch("Cell — Structure and Functions", "Plant and animal cell", "Cell organelles", "Prokaryotic vs eukaryotic", "Cell division intro"),
        SyllabusPathJson.Ch("Reproduction in Animals", "Modes of reproduction", "Human reproductive system", "Reproductive health", "Adolescence changes"),
        SyllabusPathJson.Ch("Reaching the Age of Adolescence", "Hormones in animals", "Reproductive health", "Personal hygiene", "Myths and facts"),
        SyllabusPathJson.Ch("Force and Pressure", "Forces: push and pull", "Friction", "Pressure in fluids", "Atmospheric pressure"),
        SyllabusPathJson.Ch("Friction", "Advantages and disadvantages", "Reducing friction", "Fluid friction", "Ball bearings"),
        SyllabusPathJson.Ch("Sound", "Production of sound", "Propagation of sound", "Amplitude and frequency", "Noise pollution"),
        SyllabusPathJson.Ch("Chemical Effects of Electric Current", "Good and poor conductors", "Electrolysis", "Electroplating", "Applications"),
        SyllabusPathJson.Ch("Some Natural Phenomena", "Lightning and safety", "Earthquakes", "Richter scale", "Precautions"),
        SyllabusPathJson.Ch("Light", "Laws of reflection", "Multiple images", "Human eye", "Care of eyes", "Visually impaired aids"),
        SyllabusPathJson.Ch("Stars and the Solar System", "Moon phases", "Constellations", "Planets of solar system", "Eclipses"),
        SyllabusPathJson.Ch("Pollution of Air and Water", "Air pollutants", "Greenhouse effect", "Water pollutants", "Treatment and conservation"));

    /// <summary>
    /// List for general science at classNum 9 and above, and for any number outside 1 to 8. Its
    /// thirteen chapters span chemistry, biology and physics.
    /// </summary>
    static string Science910() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Chemical Reactions and Equations", "Writing chemical equations", "Balanced equations", "Combination and decomposition", "Displacement and double displacement", "Oxidation-reduction"),
        SyllabusPathJson.Ch("Acids, Bases and Salts", "Indicators", "pH scale", "Strong and weak acids/bases", "Salts: baking soda, bleaching powder", "Water of crystallisation"),
        SyllabusPathJson.Ch("Metals and Non-metals", "Physical properties", "Chemical properties of metals", "Ionic compounds", "Reactivity series", "Corrosion prevention"),
        SyllabusPathJson.Ch("Carbon and Its Compounds", "Covalent bonding", "Homologous series", "Nomenclature", "Ethanol and ethanoic acid", "Soaps and detergents"),
        SyllabusPathJson.Ch("Life Processes", "Nutrition in plants and animals", "Respiration", "Transportation in plants and humans", "Excretion in humans and plants"),
        SyllabusPathJson.Ch("Control and Coordination", "Nervous system in animals", "Reflex arc", "Human brain", "Plant hormones", "Coordination in plants"),
        SyllabusPathJson.Ch("How do Organisms Reproduce?", "Asexual reproduction methods", "Sexual reproduction in flowering plants", "Human reproductive system", "Reproductive health"),
        SyllabusPathJson.Ch("Heredity and Evolution", "Mendel's pea plant experiments", "Inherited traits", "Sex determination", "Evolution and classification", "Speciation"),
        SyllabusPathJson.Ch("Light — Reflection and Refraction", "Laws of reflection", "Spherical mirrors and ray diagrams", "Refraction through glass slab", "Lens formula and magnification"),
        SyllabusPathJson.Ch("Human Eye and Colourful World", "Structure of human eye", "Defects of vision and correction", "Dispersion by prism", "Atmospheric refraction", "Scattering of light"),
        SyllabusPathJson.Ch("Electricity", "Electric current and circuit", "Ohm's law", "Resistance: series and parallel", "Heating effect of current", "Electric power"),
        SyllabusPathJson.Ch("Magnetic Effects of Electric Current", "Magnetic field due to straight conductor", "Right-hand rule", "Force on current-carrying conductor", "Electric motor", "Electromagnetic induction"),
        SyllabusPathJson.Ch("Our Environment", "Ecosystem components", "Food chains and webs", "Ozone layer depletion", "Managing garbage", "Biodegradable vs non-biodegradable"));

    /// <summary>
    /// Environmental-studies list returned to ForClass for subjects containing "environmental". It
    /// is also used for classes 1 to 5 through Science, which passes the fixed subject
    /// "Environmental Studies". The six chapters always come in the order written here.
    /// </summary>
    static string Evs(int classNum, string subject) => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Family and Friends", "Relationships in family", "Work and play together", "Sharing and caring", "Helping at home and school"),
        SyllabusPathJson.Ch("Food and Health", "Food groups and nutrients", "Healthy eating habits", "Cleanliness and hygiene", "Yoga and exercise"),
        SyllabusPathJson.Ch("Shelter, Water and Travel", "Types of houses", "Sources of water", "Saving water", "Means of transport", "Road safety rules"),
        SyllabusPathJson.Ch("Plants and Animals Around Us", "Local plants and trees", "Pet and wild animals", "Birds in neighbourhood", "Caring for animals"),
        SyllabusPathJson.Ch("Our Environment", "Air and weather", "Seasons in India", "Reduce, reuse, recycle", "Planting trees", "Keeping surroundings clean"),
        SyllabusPathJson.Ch("Activities and GK", "National symbols", "Important festivals", "Good habits", "Community helpers", "Simple quiz skills"));

}
