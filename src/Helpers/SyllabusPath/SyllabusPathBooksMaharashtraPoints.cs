/*
 * Supplies fixed syllabus text for school subjects and grades. Each public method lists Bk calls
 * in source order, passes them to SyllabusPathBookJson.Book and returns the string Book produces.
 * In every Bk call the first string reads as a chapter heading and the strings after it as topic
 * names, so each method's data forms a two-level outline. The grade methods take no arguments and
 * always return the same outline, while EvsPrimary chooses one of four outlines from a class
 * number and two flags. Nothing is stored between calls, so the methods can be called in any
 * order.
 */
using static BellaLio.App.Helpers.SyllabusPath.SyllabusPathBookJson;

namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>
/// Holds no fields and no state: every method is a public static expression or block that builds
/// its result from literals on each call, so nothing is cached and repeated calls repeat every Bk
/// and Book call. Bk is written without a class prefix, which the using static import of
/// SyllabusPathBookJson allows, while Book is written with its class name. No string here is
/// checked or trimmed before it is passed on, so any edit to spelling, casing or punctuation
/// reaches Book exactly as typed.
/// </summary>
internal static class SyllabusPathBooksMaharashtraPoints
{
    /// <summary>
    /// Unlike the other methods, the whole outline sits on one line, with 18 Bk calls passed to
    /// Book. C# evaluates arguments left to right, so the Bk calls run and reach Book in the order
    /// written; moving a call moves its place in the outline. Worked count: the first call passes 9
    /// strings, the heading "Basic Concepts in Geometry" plus 8 topics starting with "Fundamentals
    /// of Geometrical Concepts". The "Integers" and "Decimal Fractions" calls repeat their heading
    /// as the first topic, and the degree signs and the dash in "Profit – Loss" are passed as
    /// literal characters.
    /// </summary>
    public static string Math6() => SyllabusPathBookJson.Book(Bk("Basic Concepts in Geometry", "Fundamentals of Geometrical Concepts", "Concept of Points", "Concept of Lines", "Line Segments", "Rays", "Planes", "Parallel Lines", "Intersecting Lines"), Bk("Angles", "Concept of Angle", "Types of Angles", "Concept of Angle Bisector", "Construction of an Angle", "Construction of an Angle Bisector: 30°, 45°, 60°, 90°"), Bk("Integers", "Integers", "Natural Numbers", "Whole Numbers", "Negative and Positive Numbers", "Addition of Integers", "Subtraction of Integers"), Bk("Operations on Fractions", "Concept of Fraction", "Conversion Between Improper Fractions and Mixed Numbers", "Addition of Fraction", "Subtraction of Fraction", "Representation of a Fractions on the Number Line", "Multiplication of Fraction", "Division of Fractions"), Bk("Decimal Fractions", "Decimal Fractions", "Addition of Decimal Fraction", "Subtraction of Decimal Numbers", "Conversion between Decimal Fraction and Common Fraction", "Multiplication of Decimal Numbers", "Division of Decimal Numbers"), Bk("Bar Graphs", "Concept of Graph", "Frequency Distribution and Its Applications", "Bar Graphs", "Pictographs"), Bk("Symmetry", "Concept of Symmetry", "Reflection Symmetry (Mirror Symmetry)"), Bk("Divisibility", "Tests for Divisibility of Numbers", "Divisibility by 2", "Divisibility by 5", "Divisibility by 10", "Divisibility by 3", "Divisibility by 4", "Divisibility by 9"), Bk("HCF-LCM", "Factors and Common Factors", "Multiples and Common Multiples", "Highest Common Factor (HCF)", "Lowest Common Multiple"), Bk("Equations", "Equation in Mathematics", "Constants and Variables in Mathematics", "Word Problems on Linear Equations"), Bk("Ratio and Proportion", "Ratio", "Proportion", "Unitary Method"), Bk("Percentage", "Basic Concept of Percentage", "Conversion between Percentage and Fraction or Decimal"), Bk("Profit – Loss", "Profit or Loss as a Percentage", "Total Cost Price in Mathematics"), Bk("Banks and Simple Interest", "Money and Banking in Arithmetic", "Calculation of Interest"), Bk("Triangles and Their Properties", "Basic Concepts of Triangles", "Classification of Triangles based on Sides", "Classification of Triangles based on Angles", "Basic Properties of a Triangle"), Bk("Quadrilaterals", "Quadrilaterals", "Properties of Quadrilateral", "Basic Concept of Polygons", "Kaprekar Number"), Bk("Geometrical Constructions", "The Perpendicular", "Drawing a Perpendicular to a Line", "The Perpendicular Bisector"), Bk("Three Dimensional Shapes", "Prism", "Cubes", "Pyramid", "Basic Concept of Spheres"));

    /// <summary>
    /// Passes 16 Bk calls, one per line, which makes adding or removing a heading a one-line edit
    /// as long as the trailing comma pattern is kept and the last call stays followed by the
    /// closing parenthesis. Topic counts differ from call to call: "Natural Resources – Air, Water
    /// and Land" carries 9 topics, "Work and Energy" carries 10 and "Symmetry"-sized calls
    /// elsewhere carry as few as 2. "Disaster Management" appears both as a heading and, later in
    /// the same call, as a topic string; both are passed unchanged.
    /// </summary>
    public static string Science6() => SyllabusPathBookJson.Book(
        Bk("Natural Resources – Air, Water and Land", "Natural Resources", "Atmosphere and Its Layers", "Composition and Components of Air", "Air Pollution", "Water: Our Lifeline", "Composition of Water", "Scarcity of Water", "Soil Formation", "The Importance of Conserving Earth's Natural Resources"),
        Bk("The Living World", "Growth", "Excretion", "Responsiveness to stimuli and movement", "A cellular structure"),
        Bk("Diversity in Living Things and Their Classification", "Classification of Plants", "Diversity in Animals", "Classification of Animal"),
        Bk("Disaster Management", "Disaster", "Earthquake", "Flood", "Storm", "Forest fire", "Disaster Management", "First Aid and Emergency Action"),
        Bk("Substances in the Surroundings – Their States and Properties", "Matter (Substance)", "Change of State", "Concept of Freezing (Solidification)", "Vaporisation or Boiling", "The Temperature and a Thermometer", "Properties of substances", "Physical Properties of Metals"),
        Bk("Substances in Daily Use", "Production of Substances — Rubber", "Production of Substances — Paper", "Man-made Fibre: Synthetic Fibres"),
        Bk("Nutrition and Diet", "Nutrients and Nutrition", "Component of Food — Carbohydrates", "Component of Food — Fats (Lipids)", "Component of Food — Proteins", "Vitamin and Minerals", "Fibre", "Water", "Nourishment and Malnutrition"),
        Bk("Our Skeletal System and the Skin", "Bone and Its Types", "The Human Skeletal System", "The Human Skeleton: Appendicular Skeleton", "Joints and Its Classification", "The Skin"),
        Bk("Motion and Types of Motion", "Types of Motion", "Speed", "Linear motion", "Oscillatory motion"),
        Bk("Force and Types of Force", "Force", "Earth's Gravitational Acceleration", "Frictional force", "Electrostatic force"),
        Bk("Work and Energy", "Force, displacement and work", "Energy", "Forms of Energy — Solar Energy", "Forms of Energy — Mechanical Energy", "Forms of Energy — Light Energy", "Forms of Energy — Sound Energy", "Forms of Energy — Chemical Energy", "Conversion of Energies", "Energy Resources", "Non-conventional energy resources"),
        Bk("Simple Machines", "Concept of Machines", "An Inclined Plane", "Levers", "Types of Levers", "Pulley"),
        Bk("Sound", "Production of Sound", "Propagation of Sound", "Noise Pollution"),
        Bk("Light and the Formation of Shadows", "The propagation of light", "Reflection of Light", "Mirrors — Plane Mirror", "A Pinhole Camera", "Formation of Shadow"),
        Bk("Fun with Magnets", "Magnetic and Non-magnetic Materials", "Laws of Magnetism", "Characteristics of a magnet", "Electromagnet"),
        Bk("The Universe", "Galaxy and Its Types", "Stars and Their Types", "Our Solar System", "Other Heavenly Bodies of the Solar System"));

    /// <summary>
    /// Passes 15 Bk calls to Book. In many of these calls the topic strings follow alphabetical
    /// order, as in the integers call, where "Addition of Integers" comes before "Division of
    /// Integers" and "Subtraction of Integers" comes last. Because arguments are forwarded in
    /// source order, sorting or regrouping them here changes the order Book receives. "Pythagoras'
    /// Theorem" is the shortest call, a heading with one topic, so its argument list is just two
    /// strings.
    /// </summary>
    public static string Math7() => SyllabusPathBookJson.Book(
        Bk("Geometrical Constructions", "Concept of Angle Bisector", "Congruence Among Line Segments", "Congruence of Angles", "Construction of Triangles", "Drawing a Perpendicular to a Line", "Constructing a Triangle When the Length of Its Three Sides Are Known (SSS Criterion)", "Constructing a Triangle When the Lengths of Two Sides and the Measure of the Angle Between Them Are Known. (SAS Criterion)", "The Property of the Angle Bisectors of a Triangle"),
        Bk("Multiplication and Division of Integers", "Addition of Integers", "Division of Integers", "Multiplication of a Positive and a Negative Integers", "Multiplication of Two Negative Integers", "Ordering of Integers", "Subtraction of Integers"),
        Bk("HCF and LCM", "Co-prime Numbers", "Highest Common Factor (HCF)", "Lowest Common Multiple", "Prime Factorisation"),
        Bk("Angles and Pairs of Angles", "Concept of Angle", "Concept of Linear Pair", "Concept of Pairs of Angles", "Exterior Angle of a Triangle and Its Property", "Sum of Interior Angles of a Polygon", "Supplementary Angles"),
        Bk("Operations on Rational Numbers", "Addition of Rational Number", "BODMAS Rule", "Decimal Representation of Rational Numbers", "Division of Rational Numbers", "Multiplication of Rational Numbers", "Rational Numbers Between Two Rational Numbers"),
        Bk("Indices", "Concept of Exponents", "Laws of Exponents", "Multiplying Powers with the Same Base", "Dividing Powers with the Same Base", "Negative Exponents", "Taking Power of a Power"),
        Bk("Joint Bar Graph", "Concept of Joint Bar Graph", "Drawing a Joint Bar Graph", "Interpretation of a Joint Bar Graph"),
        Bk("Algebraic Expressions and Operations on Them", "Addition of Algebraic Expressions", "Algebraic Expressions", "Equations in One Variable", "Multiplication of Algebraic Expressions", "Multiplying a Binomial by a Binomial", "Subtraction of Algebraic Expressions"),
        Bk("Direct Proportion and Inverse Proportion", "Concept of Direct Proportion", "Concept of Inverse Proportion", "Partnership"),
        Bk("Banks and Simple Interest", "Calculation of Interest", "Money and Banking in Arithmetic"),
        Bk("Circle", "Arc of the Circle", "Basic Concept of Circle", "Central Angle and the Measure of an Arc", "Circumference of a Circle", "Relationship Between Circumference and Diameter"),
        Bk("Perimeter and Area", "Area of a Right-angled Triangle", "Area of a Triangle", "Concept of Area", "Concept of Perimeter", "Surface Area of a Cube", "Surface Area of a Cuboid"),
        Bk("Pythagoras' Theorem", "Right-angled Triangles and Pythagoras Property"),
        Bk("Algebraic Formulae - Expansion of Squares", "Expansion of (a + b)2 = a2 + 2ab + b2", "Expansion of (a - b)2 = a2 - 2ab + b2", "Expansion of (a + b)(a - b) = a2-b2", "Factorising Algebraic Expressions"),
        Bk("Statistics", "Concept of Representative Values - Average", "Concepts of Statistics", "Frequency Distribution Table"));

    /// <summary>
    /// Passes 17 Bk calls to Book, each on its own line. Most calls list their topics
    /// alphabetically, so "Area" starts with "Area of a Parallelogram" and ends with "Circumference
    /// of a Circle". The smallest calls, "Variation" and "Circle: Chord and Arc", each carry 2
    /// topics. Headings such as "Quadrilateral: Constructions and Types" contain a colon, which is
    /// ordinary text here and passed to Book as written.
    /// </summary>
    public static string Math8() => SyllabusPathBookJson.Book(
        Bk("Rational and Irrational Numbers", "Comparison of Rational Numbers", "Decimal Representation of Rational Numbers", "Irrational Numbers and Proof of Irrationality", "Rational Numbers on a Number Line", "Representation of Irrational Numbers on the Number Line"),
        Bk("Parallel Lines and Transversal", "Alternate Angles Theorems", "Concept of Transversal Lines", "Corresponding Angle Theorem", "Interior Angle Theorem", "Parallel Lines"),
        Bk("Indices and Cube Root", "Concept of Cube Root", "Cube Root Through Prime Factorisation Method", "Laws of Exponents", "Meaning of Numbers with Rational Indices", "Negative Exponents"),
        Bk("Altitudes and Medians of a Triangle", "Altitudes of a Triangle", "Constructing an Altitude of a Triangle", "Median of a Triangle"),
        Bk("Expansion Formulae", "Expansion of (a + b)3", "Expansion of (a - b)3", "Expansion of (a + b + c)2", "Expansion of (x + a)(x + b)"),
        Bk("Factorisation of Algebraic Expressions", "Factorisation of a Quadratic Trinomial by Splitting the Middle Term", "Factorisation using Identity a3 + b3 = (a + b)(a2 - ab + b2)", "Factorisation using Identity a3 - b3 = (a - b)(a2 + ab + b2)", "Rational Algebraic Expressions"),
        Bk("Variation", "Time, Work, Speed", "Types of Variation"),
        Bk("Quadrilateral: Constructions and Types", "Constructing a Quadrilateral", "Properties of a Parallelogram", "Properties of a Square", "Properties of Rectangle", "Properties of Rhombus", "Properties of Trapezium"),
        Bk("Discount and Commission", "Commission", "Concept of Discount", "Rebate"),
        Bk("Division of Polynomials", "Basic Concept of Polynomial and its Degree", "Divide a Polynomial by a Binomial", "Dividing a Monomial by a Monomial", "Dividing a Polynomial by a Monomial"),
        Bk("Statistics", "Arithmetic Mean", "Percentage Bar Graph", "Subdivided Bar Graph"),
        Bk("Equations in One Variable", "Solution of Equations in One Variable", "Word Problems of Equation in One Variable"),
        Bk("Congruence of Triangles", "ASA Congruence Criterion", "Congruence of Triangles", "Criteria for Congruence of Triangles", "RHS Congruence Criterion", "SAS Congruence Criterion"),
        Bk("Compound Interest", "Applications of Compound Interest Formula", "Concept of Compound Interest"),
        Bk("Area", "Area of a Parallelogram", "Area of a Rhombus", "Area of a Triangle", "Area of Circle", "Area of Trapezium", "Circumference of a Circle"),
        Bk("Surface Area and Volume", "Euler's Formula", "Mensuration of Cylinder", "Standard Unit of Volume"),
        Bk("Circle: Chord and Arc", "Arcs Corresponding to the Chord of a Circle", "Chord"));

    /// <summary>
    /// Passes 16 Bk calls to Book. "Sets" is the largest, with 9 topics from "Concept of Sets" to
    /// "Venn Diagrams", and the Bk count per call ranges down to 3 topics for "Constructions of
    /// Triangles". Several headings also appear as the first topic of their own call, such as
    /// "Quadrilaterals" and "Co-ordinate Geometry", and those duplicates reach Book as separate
    /// strings.
    /// </summary>
    public static string Math9() => SyllabusPathBookJson.Book(
        Bk("Sets", "Concept of Sets", "Methods of Writing Sets", "Types of Sets", "Subset", "Union of Sets", "Intersection of Sets", "Complement of a Set", "Universal Set", "Venn Diagrams"),
        Bk("Real Numbers", "Concept of Real Numbers", "Rational Numbers", "Surds", "Operations on Surds", "Rationalisation of Surds", "Properties of Order Relation on Real Numbers"),
        Bk("Polynomials", "Basic Concept of Polynomial and its Degree", "Operations on Polynomials", "Remainder Theorem", "Factor Theorem", "Synthetic Division", "Zeroes of a Polynomial"),
        Bk("Ratio and Proportion", "Concept of Direct Proportion", "Concept of Inverse Proportion", "k Method for Equal Ratios", "Theorem on Equal Ratios", "Application of Properties of Equal Ratios"),
        Bk("Linear Equations in Two Variables", "Pair of Linear Equations in Two Variables", "Substitution Method", "Elimination Method", "Application of Linear Equation in Two Variables"),
        Bk("Financial Planning", "Concept of Financial Planning", "Income Tax", "Computation of Income Tax", "Saving and Investment"),
        Bk("Statistics", "Concepts of Statistics", "Frequency Distribution Table", "Arithmetic Mean", "Basic Concept of Median", "Basic Concept of Mode", "Cumulative Frequency and Cumulative Frequency Table"),
        Bk("Basic Concepts in Geometry", "Concept of Points", "Line Segments", "Conditional Statements and Converse", "Co-ordinates of Points and Distance", "Proofs"),
        Bk("Parallel Lines", "Parallel Lines", "Concept of Transversal Lines", "Corresponding Angle Theorem", "Alternate Angles Theorems", "Interior Angle Theorem", "Test for Parallel Lines"),
        Bk("Triangles", "Basic Concepts of Triangles", "Congruence of Triangles", "Isosceles Triangles Theorem", "Exterior Angle of a Triangle and Its Property", "Similarity of Triangles (Corresponding Sides & Angles)", "Angle Bisector Theorem"),
        Bk("Constructions of Triangles", "Construction of Triangles", "To Construct a Triangle, If Its Perimeter, Base and the Angles Which Include the Base Are Given.", "To Construct a Triangle When Its Base, an Angle Adjacent to the Base, and the Sum of the Lengths of Remaining Sides is Given."),
        Bk("Quadrilaterals", "Quadrilaterals", "Properties of a Parallelogram", "Properties of Rectangle", "Properties of Rhombus", "Theorem of Midpoints of Two Sides of a Triangle", "Converse of Mid-point Theorem"),
        Bk("Circle", "Basic Concept of Circle", "Chord", "Circumcircle of a Triangle", "Incircle of a Triangle", "Properties of Congruent Chords"),
        Bk("Co-ordinate Geometry", "Co-ordinate Geometry", "The Co-ordinates of a Point in a Plane", "Equations of Lines Parallel to the X-axis and Y-axis", "Graphs of Linear Equations"),
        Bk("Trigonometry", "Trigonometric Ratios", "Trigonometric Ratios of Specific Angles", "Relation Among Trigonometric Ratios", "Terms Related to Right Angled Triangle"),
        Bk("Surface Area and Volume", "Surface Area of a Cube", "Surface Area of a Cuboid", "Volume of Cube", "Volume of a Cuboid", "Mensuration of Cylinder", "Mensuration of Cones", "Mensuration of a Sphere"));

    /// <summary>
    /// Passes 20 Bk calls to Book, so this outline and History8 have the largest number of Bk calls
    /// in the class. Most calls carry 3 to 6 topics; for example "Heat" passes 4 topics,
    /// "Conduction" through "Thermos Flask (Dewar Flask)", so that call has 5 arguments. Order
    /// between calls follows the source lines, and the heading "Natural Resources" also repeats as
    /// that call's first topic.
    /// </summary>
    public static string Science7() => SyllabusPathBookJson.Book(
        Bk("The Living World: Adaptations and Classification", "Adaptation in Animals", "Adaptation in Aquatic Animals", "Adaptation in Desert Animals", "Classification of Living Organisms", "Taxonomic Hierarchy of Living Organisms: Unit of Classification"),
        Bk("Plants: Structure and Function", "Root", "Stem", "Leaf", "Flower", "Fruit", "The Structure of a Plant"),
        Bk("Properties of Natural Resources", "Properties of Air", "Properties of Water", "Properties of Soil", "Anomalous Behaviour of Water"),
        Bk("Nutrition in Living Organisms", "Autotrophic Plants", "Holozoic Nutrition", "Nitrogen Fixation", "Transport System in Plants"),
        Bk("Food Safety", "Food Adulteration", "Food Storage and Preservation", "Methods of Food Preservation", "Spoilage of Food"),
        Bk("Measurement of Physical Quantities", "Physical Quantities", "The International System of Units (SI)", "Accuracy in Measurements"),
        Bk("Motion, Force and Work", "Distance and Displacement", "Acceleration and Retardation", "Newton's First Law of Motion", "Force, displacement and work"),
        Bk("Static Electricity", "Electric Charge", "Frictional Electricity", "Electroscope", "Transfer of Charges"),
        Bk("Heat", "Conduction", "Convection", "Radiation", "Thermos Flask (Dewar Flask)"),
        Bk("Disaster Management", "Disaster", "Flood", "Lightning and Lightning Safety", "Tsunami", "Volcano"),
        Bk("Cell Structure and Micro-organisms", "Cell: Structural and Functional Unit of Life", "Plant Cell Vs Animal Cell", "Microorganisms (Microbes) and Microbiology"),
        Bk("The Muscular System and Digestive System in Human Beings", "Muscular System", "Human Digestive System", "The Stomach", "The Small Intestine"),
        Bk("Changes – Physical and Chemical", "Classification of Change: Physical Changes", "Classification of Change: Chemical Changes", "Corrosion of Metals"),
        Bk("Elements, Compounds and Mixtures", "Elements", "Compound", "Mixture", "Methods of Separation"),
        Bk("Materials We Use", "Soap", "Detergents", "Cement", "Toothpaste"),
        Bk("Natural Resources", "Natural Resources", "Minerals", "Forest Resources", "Fuel"),
        Bk("Effects of Light", "Formation of Shadow", "Eclipse - an Astronomical Event", "Experiment of Scattering of Light"),
        Bk("Sound: Production of Sound", "Sound Waves", "Pitch and frequency", "Loudness and Intensity", "Audibility and Range"),
        Bk("Properties of a Magnetic Field", "Magnet", "Magnetic Field", "Laws of Magnetism"),
        Bk("In the World of Stars", "Stars and Their Types", "Constellation", "Galaxy and Its Types"));

    /// <summary>
    /// Passes 19 Bk calls to Book. Topic strings keep their own punctuation, such as the slash in
    /// "Communicable / Infectious Diseases", the hyphen in "Landslides - Rift Collapse" and the
    /// initials in "J. J. Thomson's Atomic Model". None of these characters is escaped or
    /// normalised in this class, so whatever Book does with special characters is the only handling
    /// they get.
    /// </summary>
    public static string Science8() => SyllabusPathBookJson.Book(
        Bk("Living World and Classification of Microbes", "Five Kingdom Classification", "Kingdom Monera", "Kingdom Fungi", "Bacteria", "Viruses"),
        Bk("Health and Diseases", "Communicable / Infectious Diseases", "Non-communicable or Non-infectious Diseases", "Vaccination and Immunization"),
        Bk("Force and Pressure", "Force", "Thrust and Pressure", "Archimedes Principle", "Buoyancy Force (Upthrust Force)", "Atmospheric Pressure"),
        Bk("Current Electricity and Magnetism", "Electric Circuit", "Electric Current", "Effects of Electric Current", "Magnetic Effect of Electric Current", "Electromagnet"),
        Bk("Inside the Atom", "Structure of the Atom and Nucleus", "Dalton's Atomic Theory", "J. J. Thomson's Atomic Model", "Neils Bohr's Model of an Atom", "Isotopes"),
        Bk("Composition of Matter", "Elements", "Compound", "Mixture", "States of Matter", "Molecular Formula of Compounds"),
        Bk("Metals and Nonmetals", "Physical Properties of Metals", "Chemical Properties of Metal", "Corrosion of Metals", "Alloy"),
        Bk("Pollution", "Air Pollution", "Water Pollution", "Soil Pollution", "Prevention and Control of Air Pollution"),
        Bk("Disaster Management", "Earthquake", "Fire", "Landslides - Rift Collapse", "Precautions and Safety Measures"),
        Bk("Cell and Cell Organelles", "Cell: Structural and Functional Unit of Life", "Cell Organelles", "Plant Cell Vs Animal Cell", "Prokaryotic and Eukaryotic Cell"),
        Bk("Human Body and Organ System", "Human Heart", "Blood Circulatory System", "Human Respiratory System", "Mechanism of Respiration"),
        Bk("Introduction to Acid and Base", "Acids", "Bases (Alkalis)", "Indicators", "Neutralization Reaction"),
        Bk("Chemical Change and Chemical Bond", "Chemical Reaction", "Ionic or Electrovalent Bond", "The Covalent Bond"),
        Bk("Measurement and Effects of Heat", "Heat", "Specific Heat Capacity", "Expansion of Solids", "Expansion of Liquids", "Expansion of Gases"),
        Bk("Sound", "Production of Sound", "Propagation of Sound", "Characteristics of Sound", "Sound Waves"),
        Bk("Reflection of Light", "Law of Reflection of Light", "Types of Reflection", "Periscope", "Kaleidoscope"),
        Bk("Man Made Materials", "Plastics", "Types of Plastics", "Glass", "Plastic and Environment"),
        Bk("Ecosystem", "Concept of Ecosystem", "Structure and Function of an Ecosystem", "Aquatic Ecosystem", "Land Biomes"),
        Bk("Life Cycle of Stars", "Birth of Stars", "Evolution of Stars", "Stars and Their Types", "Galaxy and Its Types"));

    /// <summary>
    /// Passes 18 Bk calls to Book. Each call here carries between 3 and 5 topics; "Heredity and
    /// Variation" and "Introduction to Biotechnology" have 3, while "Work and Energy" and "Acids,
    /// Bases and Salts" have 5. Some topic strings are bare terms such as "Yeast" or "SONAR" and
    /// others are phrases with parentheses, and both are passed as plain strings with no
    /// distinction.
    /// </summary>
    public static string Science9() => SyllabusPathBookJson.Book(
        Bk("Laws of Motion", "Distance and Displacement", "Acceleration and Retardation", "Newton's Laws of Motion", "Conservation of Linear Momentum and Its Principle"),
        Bk("Work and Energy", "Concept of Work", "Concept of Energy", "Forms of Energy", "Principle of Conservation of Energy", "Concept of Power"),
        Bk("Current Electricity", "Resistance and Resistivity of a Conductor", "Electric Circuit", "Resistors in Series", "Resistors in Parallel"),
        Bk("Measurement of Matter", "Atoms: Building Blocks of Matter", "Mole Concept", "Ions (Radicals) and Its Types", "Chemical Formulae of Compounds"),
        Bk("Acids, Bases and Salts", "Ionic Compounds", "Neutralization Reaction", "Reactions of Acids", "Classification of Salts", "Electrolysis"),
        Bk("Classification of Plants", "Kingdom Plantae", "Cryptogams", "Phanerogams", "Classification of Angiosperms"),
        Bk("Energy Flow in an Ecosystem", "Energy Pyramid", "Trophic Level", "Carbon Cycle", "Nitrogen Cycle"),
        Bk("Useful and Harmful Microbes", "Rhizobium", "Yeast", "Penicillin", "Harmful Microorganisms"),
        Bk("Environmental Management", "Weather and Climate", "Waste and Its Categories", "Disaster Management", "First Aid and Emergency Action"),
        Bk("Information Communication Technology (ICT)", "Computer Hardware and Software", "Microsoft Word", "Microsoft Excel", "Microsoft Powerpoint"),
        Bk("Reflection of Light", "Plane Mirror", "Spherical Mirrors", "Ray Optics - Mirror Formula", "Linear Magnification by Spherical Mirrors"),
        Bk("Study of Sound", "Propagation of Sound", "Speed of Sound (Velocity of Sound)", "SONAR", "Sonography"),
        Bk("Carbon: An Important Element", "Carbon: A Versatile Element", "Allotropes of Carbon", "Hydrocarbons", "Biogas Plant"),
        Bk("Substances in Common Use", "Properties and Uses of Sodium Chloride", "Soap", "Food Colours and Essences", "Dye"),
        Bk("Life Processes in Living Organisms", "Transportation in Plants", "Human Excretory System", "Human Nervous System", "Chemical Control"),
        Bk("Heredity and Variation", "Inherited Traits and Expression of Traits", "Chromosomes - The Carriers of Heredity", "Monogenic Disorders"),
        Bk("Introduction to Biotechnology", "Plant Tissue Culture", "Animal Tissue Culture", "Applications of Biotechnology"),
        Bk("Observing Space: Telescopes", "Refracting Telescope", "Reflecting Telescope", "Indian Space Research Organisation (ISRO)", "Artificial Satellites"));

    /// <summary>
    /// Passes 10 Bk calls to Book, the first of two outlines for the same grade; the second comes
    /// from Science10Part2, and the two methods share no code or data. Topics here use sentence
    /// case, as in "Effects of force", while most earlier outlines use title case; casing is passed
    /// through unchanged. "Gravitation" carries 8 topics and "Space Missions" 4.
    /// </summary>
    public static string Science10Part1() => SyllabusPathBookJson.Book(
        Bk("Gravitation", "Effects of force", "Types of forces", "Gravitational force", "Universal law of gravitation", "Free fall", "Mass and weight", "Thrust and pressure", "Archimedes' principle"),
        Bk("Periodic Classification of Elements", "Dobereiner's triads", "Newlands' law of octaves", "Mendeleev's periodic table", "Modern periodic table", "Trends in the modern periodic table"),
        Bk("Chemical Reactions and Equations", "Chemical equations", "Balanced chemical equations", "Types of chemical reactions", "Oxidation and reduction", "Effects of oxidation reactions in everyday life"),
        Bk("Effects of Electric Current", "Heating effect of electric current", "Magnetic effect of electric current", "Electric motor", "Electromagnetic induction", "Electric generator"),
        Bk("Heat", "Temperature and heat", "Regulation of body temperature of living beings", "Measurement of heat", "Specific heat", "Latent heat"),
        Bk("Refraction of Light", "Refraction of light", "Laws of refraction", "Refractive index", "Dispersion of light", "Twinkling of stars"),
        Bk("Lenses", "Lens formula", "Magnification", "Power of a lens", "Human eye and colourful world", "Defects of vision and their correction"),
        Bk("Metallurgy", "Occurrence of metals", "Extraction of metals", "Corrosion and its prevention", "Alloys"),
        Bk("Carbon Compounds", "Bonding in carbon — covalent bond", "Homologous series", "Nomenclature of carbon compounds", "Chemical properties of carbon compounds", "Ethanol and ethanoic acid", "Soaps and detergents"),
        Bk("Space Missions", "Space exploration", "Indian space research (ISRO)", "Artificial satellites", "Space missions and applications"));

    /// <summary>
    /// Passes 10 Bk calls to Book, independent of Science10Part1, so a caller wanting both parts
    /// must call both methods. Two headings end in "Part 1" and "Part 2" and sit next to each
    /// other, with 4 and 5 topics respectively. Topics are in sentence case like the first part,
    /// and "Disaster Management" closes the list with 5 topics.
    /// </summary>
    public static string Science10Part2() => SyllabusPathBookJson.Book(
        Bk("Heredity and Evolution", "Heredity and inherited traits", "Mendel's experiments", "Sex determination", "Evolution", "Speciation"),
        Bk("Life Processes in Living Organisms Part 1", "Nutrition in plants", "Nutrition in animals", "Respiration in plants", "Respiration in animals"),
        Bk("Life Processes in Living Organisms Part 2", "Transportation in plants", "Transportation in animals", "Excretion in plants", "Excretion in animals", "Control and coordination in living organisms"),
        Bk("Environmental Management", "Ecosystem", "Food chain and food web", "Ozone layer", "Waste management", "Sustainable development"),
        Bk("Towards Green Energy", "Conventional sources of energy", "Non-conventional sources of energy", "Solar devices", "Electric power generation in India"),
        Bk("Animal Classification", "Basis of classification", "Classification of animals", "Invertebrates", "Vertebrates"),
        Bk("Introduction to Microbiology", "Microorganisms", "Useful microorganisms", "Harmful microorganisms", "Microbiology in food and medicine"),
        Bk("Cell Biology and Biotechnology", "Cell and cell organelles", "Cell division", "Biotechnology", "Applications of biotechnology"),
        Bk("Social Health", "Addiction and habituation", "Stress management", "Infectious diseases and their prevention", "Physical education and yoga"),
        Bk("Disaster Management", "Types of disasters", "Earthquake", "Flood", "Cyclone", "First aid"));

    /// <summary>
    /// Passes 16 Bk calls to Book. "The Harappan Civilization" is the shortest call, a heading with
    /// the single topic "Concept of Trade", so Book receives a two-string call there. The later
    /// calls carry headings on society and local government, such as "Rural Local Government
    /// Bodies", and they are part of this same outline because they sit in the same argument list.
    /// </summary>
    public static string History6() => SyllabusPathBookJson.Book(
        Bk("The Indian Subcontinent and History", "Geographical Features of India", "The Himalayas", "The Deccan Plateau", "The coastal regions"),
        Bk("Sources of History", "Material Sources of History", "Written Sources of History", "Oral Sources of History"),
        Bk("The Harappan Civilization", "Concept of Trade"),
        Bk("The Vedic Civilization", "The Vedic Literature", "Rigveda Samhita", "Upanishads"),
        Bk("Religious Trends in Ancient India", "Jainism", "Buddhism", "Zoroastrianism"),
        Bk("Janapadas and Mahajanapadas", "Sixteen Mahajanapadas", "Magadha Empire"),
        Bk("India during the Maurya Period", "Chandragupta Maurya", "Emperor Ashoka", "Administration during the Maurya period"),
        Bk("States after the Maurya Empire", "Kushana Kings", "The Gupta Dynasty", "The Vardhana Dynasty"),
        Bk("Ancient Kingdoms of the South", "The Cher, Pandya and Chola Dynasties", "The Satvahana Dynasty", "Sangham Literature"),
        Bk("Ancient India: Cultural", "Language and Literature", "Science", "Centres of Education"),
        Bk("Ancient India and the World", "India and Other Countries in Asia", "Sri Lanka", "Countries in Southeast Asia"),
        Bk("Our Life in Society", "Why Did Man Feel the Need for Society?", "What is Meant by Society?", "Our Development"),
        Bk("Diversity in Society", "Cooperation", "Tolerance and understanding", "An opportunity to perform different roles"),
        Bk("Rural Local Government Bodies", "The Gram Panchayat", "Panchayat Samiti", "Zilla Parishad"),
        Bk("Urban Local Government Bodies", "Municipal Corporations", "Functions of the City Municipal Corporation"),
        Bk("District Administration", "The District Collector", "Tahsildar", "Disaster Management"));

    /// <summary>
    /// Passes 19 Bk calls to Book. Most calls carry 3 to 5 topics. "Preamble to the Constitution"
    /// repeats its heading as its first topic, giving 4 strings in that call. Names and terms in
    /// parentheses, such as "Ashtapradhan Mandal (Council of Eight Ministers)", are single strings,
    /// so the parenthesised part is not a separate topic.
    /// </summary>
    public static string History7() => SyllabusPathBookJson.Book(
        Bk("Sources of History", "Material Sources of History", "Written Sources of History", "Oral Sources of History", "Evaluating the Sources of History"),
        Bk("India before the Times of Shivaji Maharaj", "Mughal Power", "The Kingdom of Vijaynagar", "The Bahamani Kingdom", "Aurangzeb"),
        Bk("Religious Synthesis", "Bhakti Movement: The Beginnings", "The Sufi Sect", "Baba Guru Nanak", "Mahanubhav Panth"),
        Bk("Maharashtra before the Times of Shivaji Maharaj", "Village (Mauja)", "Sant Tukaram", "Sant Namdeo", "The Work of the Varkari Movement"),
        Bk("The Foundation of the Swaraj", "Veermata Jijabai", "Shahajiraje", "Defeat of Afzalkhan", "Royal Seal (Rajmudra)"),
        Bk("Conflict with the Mughals", "Shaistakhan's Invasion", "The Surat Campaign", "Agra Visit and Escape", "Coronation"),
        Bk("The Administration of the Swaraj", "Ashtapradhan Mandal (Council of Eight Ministers)", "Forts", "Navy", "Sea Forts"),
        Bk("An Ideal Ruler", "A Policy of Tolerance", "Caring for the Ryot", "Organisational Skill", "The Inspiration for Freedom"),
        Bk("The Maratha War of Independence", "Chhatrapati Sambhaji Maharaj", "Maharani Tarabai", "Siege of Jinji", "Death of Sambhaji Maharaj"),
        Bk("The Expansion of the Maratha Power", "Northward Expansion", "Campaigns in the South", "Maratha Confederacy"),
        Bk("Marathas - The Protectors of the Nation", "Third Battle of Panipat", "Resistance to Foreign Rule"),
        Bk("Progression of the Empire", "Administrative Reforms", "Decline of the Maratha Empire"),
        Bk("Life of the People in Maharashtra", "Rural Life", "Urban Life", "Art and Culture"),
        Bk("Introduction to our Constitution", "Necessity of a Constitution", "Constituent Assembly", "Dr. Bhimrao Ambedkar's Contribution"),
        Bk("Preamble to the Constitution", "Preamble to the Constitution", "The Nature of State", "The Other Objectives of the Constitution"),
        Bk("Features of the Constitution", "Parliamentary System of Government", "Concept of Federalism", "An Independent Judiciary", "Single Citizenship"),
        Bk("Fundamental Rights – Part I", "Right to equality", "Right to freedom", "Right against exploitation"),
        Bk("Fundamental Rights – Part II", "Right to freedom of religion", "Cultural and educational rights", "Right to constitutional remedies"),
        Bk("Directive Principles of State Policy and Fundamental Duties", "Directive Principles of State Policy", "Fundamental Duties of citizens"));

    /// <summary>
    /// Passes 20 Bk calls to Book. Some topic strings embed parenthesised years or details and one
    /// ends with a space before its question mark; all are passed character for character.
    /// "Bureaucracy" and "The Indian Judicial System" carry 2 topics each, and "Europe and India"
    /// carries 5.
    /// </summary>
    public static string History8() => SyllabusPathBookJson.Book(
        Bk("Sources of History", "Material Sources of History", "Written Sources of History", "Oral Sources of History", "Video, Audio and Audio-visual Sources"),
        Bk("Europe and India", "Renaissance Period in Europe", "The American War of Independence", "The French Revolution", "The British and French Conflict (Carnatic Wars)", "Mysore and Its Resistance to British Expansion"),
        Bk("Effects of British Rule", "Anglo-Maratha Wars", "The Subsidiary Alliance", "Effect of British Rule on India"),
        Bk("The Freedom Struggle of 1857", "Causes of First War of Independence", "Consequences of the Freedom Struggle", "Early Resistance to British Rule in India"),
        Bk("Social and Religious Reforms", "Brahmo Samaj", "Prarthana Samaj", "Satyashodhak Samaj", "Arya Samaj", "Emancipation of Women"),
        Bk("Beginning of Freedom Movement", "Rise of Nationalism", "Foundation of the Indian National Congress", "Home Rule Movement (1916–1918)", "Partition of Bengal (1905) under Lord Curzon"),
        Bk("Non-co-operation Movement", "Philosophy of Satyagraha", "Gandhi's Early Satyagrahas in India", "Khilafat Movement (1919-1922)", "Non-Cooperation Movement"),
        Bk("Civil Disobedience Movement", "Round Table Conference", "Dharasana Satyagraha", "Solapur Satyagraha"),
        Bk("Last Phase of Struggle for Independence", "Quit India Resolution", "The Cripps' Mission (1942)", "Indian National Army (INA)", "Underground Movement"),
        Bk("Armed Revolutionary Movement", "Vasudev Balwant Phadke", "Hindustan Socialist Republican Association", "Attack on Chittagong Armoury", "Gadar Movement"),
        Bk("Struggle for Equality", "Peasant Movement", "Feminist Movement", "Dalit Movement", "Workers Union"),
        Bk("India Gains Independence", "Cabinet Mission Plan", "The Mountbatten Plan", "The Indian Independence Act, 1947"),
        Bk("Fulfillment of Struggle for Independence", "Integration of Princely States in India", "Hyderabad Mukti Sangram", "Struggle for Liberation of Goa"),
        Bk("Formation of State of Maharashtra", "Establishment of Samyukta Maharashtra Samiti", "Nagpur Pact", "Formation and Economic Progress of Maharashtra"),
        Bk("Introduction to the Parliamentary System", "Parliamentary System of Government", "Why Did India Adopt a Parliamentary System of Government ?"),
        Bk("The Indian Parliament", "Lok Sabha", "Rajya Sabha", "Functions of Parliament", "How Does Parliament Make Law?"),
        Bk("The Union Executive", "The President of India", "Prime Minister and Council of Ministers", "How Does the Parliament Keep a Check Over the Executive?"),
        Bk("The Indian Judicial System", "Structure of the Judiciary", "The Branches of Law in India"),
        Bk("The State Government", "Legislature of Maharashtra", "Executive of Maharashtra", "Functions of the Chief Minister"),
        Bk("Bureaucracy", "Characteristics of Bureaucracy", "Significance of Indian Bureaucracy"));

    /// <summary>
    /// Passes 16 Bk calls to Book. Topic counts run from 2, as in "India: Events After 1960", up to
    /// 5 in "Science and Technology". Numbers inside strings, such as the plan name in the economic
    /// development call, are plain text and are not read or checked by anything in this class.
    /// </summary>
    public static string History9() => SyllabusPathBookJson.Book(
        Bk("Sources of History", "Written Sources of the Post-Independence Era", "Material Sources of the Post-Independence Era", "Audio-visual Sources of the Post-independence Era"),
        Bk("India: Events After 1960", "Changes in India After 1991", "Globalisation"),
        Bk("India's Internal Challenges", "Issues Concerning North-east India", "Naxal Movement"),
        Bk("Economic Development", "12th Five Year Plan (2012-2017)", "Nationalisation of Banks", "New Economic Policy and Business"),
        Bk("Education", "The Kothari Commission", "Measures for Social Infrastructure: Education", "Educational Research Institutes"),
        Bk("Empowerment of Women and Other Weaker Sections", "Manifestation of Woman Power", "Laws for Women Empowerment", "Empowerment of Other Weaker Sections"),
        Bk("Science and Technology", "Indian Atomic Energy Commission", "Nuclear Tests", "Missile Development", "Space Research", "Technological Progress"),
        Bk("Industry and Trade", "Textile industry", "Automobile industry", "Khadi and village industry", "Industries based on tourism"),
        Bk("Changing Life: 1", "The Institution of the family", "Public health", "Changing Life in Rural Areas"),
        Bk("Changing Life: 2", "Changes in Language", "Changes in Sports", "Changes in Theatre and Films", "Changes in Television"),
        Bk("Post World War Political Developments", "Cold War (1945-1991)", "Concept of Non-Alignment Movement", "Post-Cold War World"),
        Bk("India's Foreign Policy", "Meaning and Importance", "India's Foreign Policy: Early Phase", "Factors Influencing Foreign Policy"),
        Bk("India's Defence System", "India's Security System", "Paramilitary Forces", "Home Guards"),
        Bk("The United Nations", "The Objectives of the United Nations", "United Nations Peacekeeping"),
        Bk("India and Other Countries", "India and Pakistan", "India-China", "India and Her Neighbours", "India and America"),
        Bk("International Problems", "Human rights", "Human rights and India", "The Problems of the Refugees"));

    /// <summary>
    /// Passes 14 Bk calls to Book, each with exactly 4 topics, so every call here has 5 string
    /// arguments. Topic strings use sentence case, as in "Greek and Roman historians", and are
    /// forwarded without changes to casing.
    /// </summary>
    public static string History10() => SyllabusPathBookJson.Book(
        Bk("Historiography: Development in the West", "Greek and Roman historians", "Enlightenment and scientific history", "Schools of historiography", "Annales and Marxist history"),
        Bk("Historiography: Indian Tradition", "Ancient Indian historiography", "Medieval chronicles", "Colonial historiography", "Nationalist historians"),
        Bk("Applied History", "Uses of history in policy", "Museums and archives", "Oral history", "Careers in history"),
        Bk("History of Indian Arts", "Architecture through ages", "Sculpture and painting", "Music and dance traditions", "Heritage sites of India"),
        Bk("Mass Media and History", "Print media and history writing", "Radio and television", "Digital media", "Fake news and verification"),
        Bk("Entertainment and History", "Cinema and historical narratives", "Theatre and history", "Television serials", "Impact on public memory"),
        Bk("Sports and History", "Ancient Indian sports", "Colonial era sports", "Olympics and India", "Sports as nationalism"),
        Bk("Tourism and History", "Heritage tourism", "Pilgrimage circuits", "Eco-tourism", "Tourism economy"),
        Bk("Heritage Management", "ASI and conservation", "UNESCO World Heritage", "Community heritage", "Preservation challenges"),
        Bk("Working of the Constitution", "Parliament structure", "President and Governor", "Council of Ministers", "Checks and balances"),
        Bk("The Electoral Process", "Election Commission", "Voting process", "Electoral reforms", "Model Code of Conduct"),
        Bk("Political Parties", "National and state parties", "Functions of parties", "Coalition politics", "Challenges to party system"),
        Bk("Social and Political Movements", "Peasant and labour movements", "Women's movements", "Environmental movements", "Role in democracy"),
        Bk("Challenges faced by Indian Democracy", "Communalism and casteism", "Corruption", "Poverty and inequality", "Strengthening democracy"));

    /// <summary>
    /// Passes 10 Bk calls to Book. "Comparing a Globe and a Map; Field Visits" carries one topic
    /// and its semicolon is part of the heading text, not a separator handled here. "Weather and
    /// Climate" repeats its heading as the first topic, and "Human Occupations" has the most
    /// topics, 4.
    /// </summary>
    public static string Geography6() => SyllabusPathBookJson.Book(
        Bk("The Earth and the Graticule", "Latitudes", "Meridians of Longitude", "Important lines of latitude: Torrid Zone, Temperate Zone and Frigid Zone"),
        Bk("Let Us Use the Graticule", "The Graticule", "Important Parallels and Meridians"),
        Bk("Comparing a Globe and a Map; Field Visits", "Concept of Field Visit"),
        Bk("Weather and Climate", "Weather and Climate", "Elements of Weather", "Changes in Weather"),
        Bk("Temperature", "The Temperature and a Thermometer", "Unit of Temperature"),
        Bk("Importance of Oceans", "Oceanic Transport", "Issues Related to Oceans"),
        Bk("Rocks and Rock Types", "Igneous Rocks", "Sedimentary Rocks", "Metamorphic Rocks"),
        Bk("Natural Resources", "Proportion of Land and Water on Earth", "Causes of Depletion of Natural Resources", "Steps to Prevent Depletion of Resources"),
        Bk("Energy Resources", "Substance-based Energy Resources", "Process-based Energy Resources"),
        Bk("Human Occupations", "Primary Occupations", "Secondary Occupations", "Tertiary Occupations", "Quaternary Occupations"));

    /// <summary>
    /// Passes 11 Bk calls to Book. The two "How Seasons Occur" headings are not next to each other:
    /// Part 1 is the first call and Part 2 is the eighth, and because order follows the source,
    /// moving either changes where it appears in the outline. "Natural Regions" and "Contour Maps
    /// and Landforms" carry one topic each, the second repeating its heading.
    /// </summary>
    public static string Geography7() => SyllabusPathBookJson.Book(
        Bk("How Seasons Occur - Part 1", "Introduction to How Seasons Occur"),
        Bk("The Sun, the Moon and the Earth", "Eclipse - an Astronomical Event", "Lunar Eclipse", "Solar Eclipse", "The Moon's Motions"),
        Bk("Tides", "Tides", "Types of Tides", "Spring Tide", "Neap Tide", "Effects of Tides"),
        Bk("Air Pressure", "Atmospheric Pressure", "Pressure Belts on the Earth's Surface", "Equatorial Low-pressure Belt", "Polar High-pressure Belts"),
        Bk("Winds", "Planetary Winds", "Seasonal Winds (Monsoon)", "Local Winds", "Cyclones"),
        Bk("Natural Regions", "Natural Regions of the World"),
        Bk("Soils", "Factors Necessary for Soil Formation", "Types of Soil", "Soil Conservation"),
        Bk("How Seasons Occur - Part 2", "Apparent Movement of the Sun", "Law of Orbit or Kepler's First Law", "The Cycle of Season and the Living World"),
        Bk("Agriculture", "Types of Farming", "Commercial Farming", "Subsistence Farming", "Agro Tourism (Rural Tourism)"),
        Bk("Human Settlements", "Linear Settlements", "Nucleated Settlements", "Scattered Settlements"),
        Bk("Contour Maps and Landforms", "Contour Maps and Landforms"));

    /// <summary>
    /// Passes 10 Bk calls to Book. Every call here has 3 or 4 topics except "Field Visit", which
    /// has 2; "Local Time and Standard Time" has 4, so that call passes 5 strings.
    /// </summary>
    public static string Geography8() => SyllabusPathBookJson.Book(
        Bk("Local Time and Standard Time", "Local Time", "Standard Time", "Indian Standard Time", "Universal Standard Time"),
        Bk("Interior of the Earth", "Structure of the Earth", "Rocks and Their Types", "Earthquakes"),
        Bk("Humidity and Clouds", "Humidity", "Types of Clouds", "Precipitation"),
        Bk("Structure of Ocean Floor", "Relief Features of the Ocean Floor", "Continental Shelf", "Ocean Trenches"),
        Bk("Ocean Currents", "Warm Ocean Currents", "Cold Ocean Currents", "Effects of Ocean Currents"),
        Bk("Land Use", "Types of Land Use", "Agricultural Land Use", "Forest Land Use"),
        Bk("Population", "Population Growth", "Population Distribution", "Population Density"),
        Bk("Industries", "Types of Industries", "Agro-based Industries", "Mineral-based Industries"),
        Bk("Map Scale", "Representative Fraction", "Statement Scale", "Graphical Scale"),
        Bk("Field Visit", "Planning a Field Visit", "Recording Field Observations"));

    /// <summary>
    /// Passes 12 Bk calls to Book. "Exogenetic Movements Part-1" carries 5 topics and "Part-2"
    /// carries 4, and they sit next to each other in the argument list. "Distributional Maps" and
    /// "International Date Line" each repeat their heading as the first topic.
    /// </summary>
    public static string Geography9() => SyllabusPathBookJson.Book(
        Bk("Distributional Maps", "Distributional Maps", "Dot Method", "Choropleth Method", "Isopleth Method"),
        Bk("Endogenetic Movements", "Endogenetic Processes (Internal Movements)", "Earthquake", "Volcano", "Types of Volcanoes"),
        Bk("Exogenetic Movements Part-1", "Weathering", "Mechanical Weathering", "Chemical Weathering", "Erosion", "Mass Movements (Mass Wasting)"),
        Bk("Exogenetic Movements Part-2", "Work of Rivers and Landforms", "Work of Glaciers and Landforms", "Work of the Wind and the Landforms Production", "Work of Sea Waves and the landforms"),
        Bk("Precipitation", "Rainfall and It's Types", "Fog, Dew, and Frost", "World Distribution of Rainfall"),
        Bk("Properties of Sea Water", "Salinity of the Sea Water", "Temperature of Sea Water", "Density of Sea Water"),
        Bk("International Date Line", "International Date Line", "Introduction of International Date Line"),
        Bk("Introduction to Economics", "Basic Economic Concepts", "Sectors of Economy"),
        Bk("Trade", "Internal Trade", "International Trade", "Balance of Trade"),
        Bk("Urbanisation", "Causes of Urbanisation", "Problems of Urbanisation", "Smart Cities"),
        Bk("Transport and Communication", "Road Transport", "Rail Transport", "Air Transport", "Communication Networks"),
        Bk("Tourism", "Types of Tourism", "Tourism in India", "Eco-tourism"));

    /// <summary>
    /// Passes 9 Bk calls to Book, each with exactly 4 topics in sentence case, so every call passes
    /// 5 strings. With 9 calls, this outline has the fewest Bk calls of any method here.
    /// </summary>
    public static string Geography10() => SyllabusPathBookJson.Book(
        Bk("Field Visit", "Planning a field visit", "Collecting geographic data", "Sketch maps", "Writing a field report"),
        Bk("Location and Extent", "India's location", "Latitudinal and longitudinal extent", "Standard time of India", "Neighbouring countries"),
        Bk("Physiography and Drainage", "Himalayas and Northern Plains", "Peninsular plateau", "Coastal plains and islands", "Major river systems"),
        Bk("Climate", "Factors affecting climate", "Monsoon mechanism", "Seasons in India", "Rainfall distribution"),
        Bk("Natural Vegetation and Wildlife", "Types of forests", "Wildlife sanctuaries", "Biosphere reserves", "Conservation programmes"),
        Bk("Population", "Census of India", "Population density", "Age structure", "Migration"),
        Bk("Human Settlements", "Rural settlements", "Urban settlements", "Smart cities", "Problems of urbanisation"),
        Bk("Economy and Occupations", "Agriculture in India", "Industries and IT", "Services sector", "Occupational structure"),
        Bk("Tourism, Transport and Communication", "Types of transport", "Major ports and airports", "Tourism circuits", "Communication networks"));

    /// <summary>
    /// Chooses one of four fixed outlines by checking its arguments in a set order and returning at
    /// the first match: classNum at most 2, then part1, then part2, then a fallback. classNum is
    /// compared only with 2, so any larger value, 3 or 5 alike, gives the same result for the same
    /// flags. Worked cases: (1, true, true) returns the first outline, (4, true, true) the part1
    /// outline, (4, false, true) the part2 outline and (4, false, false) the fallback.
    /// </summary>
    public static string EvsPrimary(int classNum, bool part1, bool part2)
    {
        // Tested before the flags, so for classNum 2 or below, including 0 or a negative value,
        // part1 and part2 have no effect. This outline passes 10 Bk calls, each with 4 topics.
        if (classNum <= 2)
            return SyllabusPathBookJson.Book(
                Bk("My Family", "Family members and roles", "Helping at home", "Respecting elders", "Family tree"),
                Bk("Games We Play", "Outdoor and indoor games", "Teamwork", "Fair play", "Safety while playing"),
                Bk("Our Home", "Rooms and cleanliness", "Water and electricity saving", "Waste segregation", "Safe home habits"),
                Bk("Our Food", "Food groups", "Healthy eating", "Cooking and hygiene", "Not wasting food"),
                Bk("Clothes We Wear", "Seasonal clothing", "Fabrics — cotton and wool", "Traditional dress", "Care of clothes"),
                Bk("Plants Around Us", "Parts of a plant", "Trees in neighbourhood", "Planting a sapling", "Caring for plants"),
                Bk("Animals Around Us", "Pet and wild animals", "Birds we see", "Kindness to animals", "Animal homes"),
                Bk("Our Helpers", "Community helpers", "Their tools and work", "Thanking helpers", "Dream jobs"),
                Bk("Safety Rules", "Road safety", "Fire safety", "Stranger danger", "Emergency numbers"),
                Bk("Air and Water", "Clean air habits", "Saving water", "Rainwater harvesting intro", "Pollution awareness"));
        // Reached only when classNum is above 2. Because this test runs before the part2 test, a
        // call with both flags true returns this outline and the part2 outline is never chosen in
        // that case. It passes 6 Bk calls with 4 topics each.
        if (part1)
            return SyllabusPathBookJson.Book(
                Bk("Family and Friends", "Relationships", "Sharing and caring", "Playing together", "Resolving small conflicts"),
                Bk("Food and Health", "Nutrients in food", "Healthy habits", "Exercise and yoga", "Avoiding junk food"),
                Bk("Shelter", "Types of houses", "Materials used", "Cleanliness at home", "Village and city homes"),
                Bk("Water", "Sources of water", "Purifying water", "Saving water", "Waterborne diseases"),
                Bk("Travel", "Means of transport", "Traffic signs", "Safe travel habits", "Maps and directions intro"),
                Bk("Things We Make and Do", "Handicrafts", "Recycling craft", "Folk art", "Group projects"));
        // Reached only when classNum is above 2 and part1 is false. It passes 6 Bk calls with 4
        // topics each, and its headings do not overlap the part1 headings.
        if (part2)
            return SyllabusPathBookJson.Book(
                Bk("Plants and Animals", "Local plants and trees", "Wildlife around us", "Endangered species", "Conservation habits"),
                Bk("Our Environment", "Air, water, soil", "Reduce reuse recycle", "Planting trees", "Clean surroundings"),
                Bk("Mapping Skills", "Symbols on a map", "Cardinal directions", "Sketch map of school", "Scale basics"),
                Bk("Governance", "Panchayat and local body", "Rules and laws", "Rights and duties", "School parliament"),
                Bk("Economic Activities", "Farming and fishing", "Small businesses", "Markets and trade", "Saving money"),
                Bk("India — Our Country", "National symbols", "States and capitals", "Unity in diversity", "National days"));
        // Fallback for classNum above 2 with both flags false. Its 6 Bk calls reuse some headings
        // from the part outlines, such as "Family and Friends", "Food and Health", "Plants and
        // Animals" and "Our Environment", but with different topic strings, so the same heading
        // maps to different topics depending on the flags.
        return SyllabusPathBookJson.Book(
            Bk("Family and Friends", "Family types", "Friendship values", "Helping each other", "Celebrating festivals"),
            Bk("Food and Health", "Balanced diet", "Clean food habits", "Exercise daily", "Personal hygiene"),
            Bk("Shelter and Water", "Safe drinking water", "Sanitation", "Types of shelter", "Disaster-safe habits"),
            Bk("Travel and Safety", "Road rules", "Rail and bus safety", "First aid basics", "Helpline numbers"),
            Bk("Plants and Animals", "Useful plants", "Care for pets", "Bird watching", "Forest conservation"),
            Bk("Our Environment", "Weather and seasons", "Pollution types", "Green habits", "Earth day pledge"));
    }
}
