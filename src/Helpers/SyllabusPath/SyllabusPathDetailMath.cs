/*
 * Maps a class number and a subject name to a maths syllabus, returned as the string that
 * SyllabusPathJson.Build produces from a list of chapters. Each chapter comes from
 * SyllabusPathJson.Ch, given a title and an array of topic names. ForClass is the only member
 * callable from outside the class. It lowercases the subject and returns null for names that
 * IsMathSubject rejects. Names for the two papers then take precedence over the class number, and
 * only after that does it fall back to a switch on classNum. Each syllabus method calls Build
 * afresh on every call, so no state is kept between calls and the methods can run in any order.
 */
namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>
/// Maths syllabus paths per class.
/// </summary>
internal static class SyllabusPathDetailMath
{
    /// <summary>
    /// Returns null when the subject is not accepted as maths, or when a generic maths name comes
    /// with a class outside 1 to 12. The subject's capitalisation never changes the result. For
    /// example, ("Mathematics", 7) gives Math7, ("Statistics", 11) and ("Statistics", 12) both give
    /// Math1112, and ("Maths", 0) gives null. A name that matches a paper ignores classNum
    /// entirely, so ("Algebra", 3) still returns Algebra10.
    /// </summary>
    public static string? ForClass(int classNum, string subject)
    {
        // Lowercasing once lets every later Contains, StartsWith and equality test compare against
        // lowercase literals, whatever capitalisation the caller used. A null subject would throw
        // here before any test runs.
        var lower = subject.ToLowerInvariant();
        // Non-maths subjects stop here with null before any paper or class lookup, so a name such
        // as "Physics" never reaches the switch, even with a valid class. "maths part 1" passes
        // this gate through the StartsWith rule and "mathematics part 2" through the "mathematic"
        // substring, and both then go on to the paper tests below.
        if (!IsMathSubject(lower))
            return null;

        // Named maths papers
        if (lower.Contains("algebra") || (lower.Contains("math") && lower.Contains("part 1")))
            return Algebra10();
        // This runs only when the algebra test above failed, so a name containing both "algebra"
        // and "geometry" gets Algebra10. Like the algebra test, it runs before classNum is looked
        // at. So "Mathematics Part 2" returns Geometry10 whether the class is 9, 10 or 12.
        if (lower.Contains("geometry") || (lower.Contains("math") && lower.Contains("part 2")))
            return Geometry10();

        // Generic maths names fall through to here. Classes 1 to 10 each have their own method, 11
        // and 12 share Math1112, and any other number, including 0 and negatives, gives null.
        // Because a rejected subject also gives null, the caller cannot tell from the result alone
        // whether the subject or the class was refused.
        return classNum switch
        {
            1 => Math1(),
            2 => Math2(),
            3 => Math3(),
            4 => Math4(),
            5 => Math5(),
            6 => Math6(),
            7 => Math7(),
            8 => Math8(),
            9 => Math9(),
            10 => Math10(),
            11 or 12 => Math1112(),
            _ => null
        };
    }

    /// <summary>
    /// This takes the already lowered name. "math", "maths" and "statistics" match only as the whole
    /// name, though "maths" may also be followed by a part number,
    /// while "algebra", "geometry" and "mathematic" match anywhere inside it. So "Business
    /// Mathematics" passes, but "Statistics Paper" does not.
    /// </summary>
    private static bool IsMathSubject(string lower) =>
        lower.Contains("algebra") || lower.Contains("geometry") ||
        lower.Contains("mathematic") || lower == "math" ||
        lower == "maths" || lower.StartsWith("maths part ") ||
        lower == "statistics" || lower.Contains("applied mathematics");

    /// <summary>
    /// Reached only for class 1 with a generic maths name. Ten chapters of four topics each are
    /// handed to Build in the order written, so a new chapter goes at the position where it should
    /// appear in that sequence. Topic strings such as "Counting objects 1–9" and "Minus (−) sign"
    /// carry non-ASCII characters, so the source file's encoding must preserve them.
    /// </summary>
    private static string Math1() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Shapes and Space", ["Identifying basic shapes", "Rolling and sliding", "Patterns in objects", "Inside-outside and spatial words"]),
        SyllabusPathJson.Ch("Numbers One to Nine", ["Counting objects 1–9", "Number names", "Writing numerals", "Comparing groups: more/less/equal"]),
        SyllabusPathJson.Ch("Addition", ["Adding with objects", "Number line addition", "Addition stories", "Plus (+) and equals (=) signs"]),
        SyllabusPathJson.Ch("Subtraction", ["Taking away", "Subtraction on number line", "Comparison of numbers", "Minus (−) sign"]),
        SyllabusPathJson.Ch("Numbers Ten to Twenty", ["Teen numbers", "Counting forward and backward", "Before, after, between", "Grouping into tens"]),
        SyllabusPathJson.Ch("Time", ["Day and night", "Days of the week", "Months of the year", "Reading clock to the hour"]),
        SyllabusPathJson.Ch("Measurement", ["Longer/shorter", "Heavier/lighter", "Holds more/less", "Non-standard units"]),
        SyllabusPathJson.Ch("Numbers Twenty-one to Fifty", ["Tens and ones", "Place value introduction", "Ordering numbers", "Number patterns"]),
        SyllabusPathJson.Ch("Money", ["Coins and notes", "Buying and selling", "Making amounts", "Simple transactions"]),
        SyllabusPathJson.Ch("Data Handling", ["Collecting information", "Tally marks", "Picture graphs", "Asking simple questions"])
    ]);

    /// <summary>
    /// Reached only for class 2. It holds fourteen chapters of four topics each. The titles "Give
    /// and Take" and "Jugs and Mugs" also appear in Math3, but each method builds its own literals
    /// on every call, so editing a chapter here leaves the class 3 chapter of the same name
    /// unchanged.
    /// </summary>
    private static string Math2() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("What is Long, What is Round?", ["Length comparison", "Round vs flat objects", "Rolling shapes", "Sorting by shape"]),
        SyllabusPathJson.Ch("Counting in Groups", ["Grouping by tens", "Skip counting", "Equal groups", "Introduction to multiplication"]),
        SyllabusPathJson.Ch("How Much Can You Carry?", ["Weight comparison", "Balance scale", "Heavier and lighter", "Gram and kilogram intro"]),
        SyllabusPathJson.Ch("Counting in Tens", ["Place value to 100", "Expanded form", "Number line to 100", "Comparing two-digit numbers"]),
        SyllabusPathJson.Ch("Patterns", ["Repeating patterns", "Growing patterns", "Shape patterns", "Number patterns"]),
        SyllabusPathJson.Ch("Footprints", ["Tracing shapes", "Measuring with footsteps", "Non-standard length", "Comparing distances"]),
        SyllabusPathJson.Ch("Jugs and Mugs", ["Capacity comparison", "Litre introduction", "Pouring and comparing", "Everyday capacity"]),
        SyllabusPathJson.Ch("Tens and Ones", ["Place value to 99", "Ordering numbers", "Number names", "Before and after"]),
        SyllabusPathJson.Ch("Add Our Points", ["Two-digit addition", "Regrouping (carry)", "Word problems", "Mental addition strategies"]),
        SyllabusPathJson.Ch("Give and Take", ["Two-digit subtraction", "Regrouping (borrow)", "Relation of + and −", "Story sums"]),
        SyllabusPathJson.Ch("The Longest Step", ["Metre introduction", "Measuring length", "Estimation", "Comparing lengths"]),
        SyllabusPathJson.Ch("Lines and Lines", ["Straight and curved lines", "Standing and sleeping lines", "Slanting lines", "Drawing 2D shapes"]),
        SyllabusPathJson.Ch("Birds Come, Birds Go", ["Mixed operations", "Missing numbers", "Puzzle problems", "Reasoning with numbers"]),
        SyllabusPathJson.Ch("How Many Ponytails?", ["Data collection", "Pictographs", "Reading graphs", "Drawing pictographs"])
    ]);

    /// <summary>
    /// Reached only for class 3. It holds fourteen chapters, each with four topics. "Smart Charts"
    /// appears here and again in Math4 with different topics, which shows that chapter titles are
    /// not unique across classes and cannot serve as keys between them.
    /// </summary>
    private static string Math3() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Where to Look From", ["Views of objects", "Mirror images", "Top/side/front views", "Symmetry introduction"]),
        SyllabusPathJson.Ch("Fun with Numbers", ["Numbers to 999", "Place value (hundreds)", "Comparing and ordering", "Estimation"]),
        SyllabusPathJson.Ch("Give and Take", ["Addition and subtraction", "Word problems", "Mental math strategies", "Checking answers"]),
        SyllabusPathJson.Ch("Long and Short", ["Metre and centimetre", "Measuring length", "Drawing lines", "Perimeter introduction"]),
        SyllabusPathJson.Ch("Shapes and Designs", ["2D shapes and angles", "Tiles and tessellation", "Patterns on shapes", "Rangoli and designs"]),
        SyllabusPathJson.Ch("Fun with Give and Take", ["Multi-digit +/−", "Borrowing and carrying", "Multi-step stories", "Reasoning"]),
        SyllabusPathJson.Ch("Time Goes On", ["Reading clock to 5 minutes", "AM and PM", "Calendar problems", "Duration of events"]),
        SyllabusPathJson.Ch("Who is Heavier?", ["Kilogram and gram", "Weighing balance", "Comparing weights", "Word problems"]),
        SyllabusPathJson.Ch("How Many Times?", ["Multiplication as repeated addition", "Tables 2–10", "Grouping objects", "Word problems"]),
        SyllabusPathJson.Ch("Play with Patterns", ["Growing patterns", "Shape patterns", "Number patterns", "Pattern rules"]),
        SyllabusPathJson.Ch("Jugs and Mugs", ["Litre and millilitre", "Measuring capacity", "Comparing volumes", "Daily life problems"]),
        SyllabusPathJson.Ch("Can We Share?", ["Division as equal sharing", "Remainder", "Link to multiplication", "Word problems"]),
        SyllabusPathJson.Ch("Smart Charts", ["Tally marks", "Bar graphs", "Reading data", "Making charts"]),
        SyllabusPathJson.Ch("Rupees and Paise", ["Money addition", "Finding change", "Rate charts", "Bills and receipts"])
    ]);

    /// <summary>
    /// Reached only for class 4. It holds twelve chapters of four topics each. Strings such as
    /// "Conversion cm ↔ m" and "Rate × quantity" contain symbols outside ASCII, which pass through
    /// to Build unchanged as part of the topic text.
    /// </summary>
    private static string Math4() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Building with Bricks", ["Brick patterns", "Area intuition", "Floor plans", "Estimation"]),
        SyllabusPathJson.Ch("Long and Short", ["Kilometre", "Conversion cm ↔ m", "Measuring tools", "Word problems"]),
        SyllabusPathJson.Ch("A Trip to Bhopal", ["Large numbers", "Multi-step +/−", "Estimation in travel", "Planning a trip"]),
        SyllabusPathJson.Ch("Tick-Tick-Tick", ["Time to minutes", "24-hour clock", "Timeline", "Duration problems"]),
        SyllabusPathJson.Ch("The Way the World Looks", ["3D object views", "Maps introduction", "Scale basics", "Directions N/S/E/W"]),
        SyllabusPathJson.Ch("The Junk Seller", ["Profit and loss intro", "Bill making", "Rate × quantity", "Mental math"]),
        SyllabusPathJson.Ch("Halves and Quarters", ["Fractions of shapes", "Equivalent fractions", "Adding like fractions", "Daily life fractions"]),
        SyllabusPathJson.Ch("Carts and Wheels", ["Circle", "Radius and diameter", "Wheel and movement", "Compass drawing"]),
        SyllabusPathJson.Ch("Fields and Fences", ["Perimeter of rectangle", "Area on grid", "Square units", "Word problems"]),
        SyllabusPathJson.Ch("Tables and Shares", ["Division algorithm", "Multiplication tables", "Word problems", "Checking division"]),
        SyllabusPathJson.Ch("How Heavy? How Light?", ["Weight word problems", "g and kg", "Balance puzzles", "Packaging"]),
        SyllabusPathJson.Ch("Smart Charts", ["Bar graphs with scale", "Data interpretation", "Drawing graphs", "Survey project"])
    ]);

    /// <summary>
    /// Reached only for class 5. With fifteen chapters it is the longest list in this class. The
    /// first two chapters carry five topics and the rest four, so topic counts are not fixed within
    /// a class, and Build receives topic arrays of different lengths in one call.
    /// </summary>
    private static string Math5() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("We the Travellers—I", ["Large numbers", "Indian & international place value", "Roman numerals", "Estimation", "Number patterns"]),
        SyllabusPathJson.Ch("Fractions", ["Proper/improper/mixed", "Equivalent fractions", "Comparing fractions", "Addition & subtraction of fractions", "Fractions on number line"]),
        SyllabusPathJson.Ch("Angles as Turns", ["Clockwise/anticlockwise", "Acute/right/obtuse/straight", "Measuring with protractor", "Angles in shapes"]),
        SyllabusPathJson.Ch("We the Travellers—II", ["Distance problems", "Map scale", "Route planning", "Multi-step word problems"]),
        SyllabusPathJson.Ch("Far and Near", ["Units of length", "Unit conversion", "Estimating distance", "Map reading"]),
        SyllabusPathJson.Ch("The Dairy Farm", ["Multiplication of fractions", "Division of fractions", "Unitary method", "Farm-based word problems"]),
        SyllabusPathJson.Ch("Shapes and Patterns", ["Properties of 2D shapes", "Tessellation", "Line symmetry", "Nets of 3D solids"]),
        SyllabusPathJson.Ch("Weight and Capacity", ["Conversion of units", "Operations with measures", "Word problems", "Estimation"]),
        SyllabusPathJson.Ch("Coconut Farm", ["Factors and multiples", "LCM and HCF", "Divisibility rules", "Prime factorisation"]),
        SyllabusPathJson.Ch("Symmetrical Designs", ["Line symmetry", "Rotational symmetry", "Designing patterns", "Reflection"]),
        SyllabusPathJson.Ch("Grandmother's Quilt", ["Area on grid", "Perimeter and area", "Composite shapes", "Unit squares"]),
        SyllabusPathJson.Ch("Racing Seconds", ["Time to seconds", "h–min–sec conversion", "Elapsed time", "Comparing speeds"]),
        SyllabusPathJson.Ch("Animal Jumps", ["Data collection", "Mean introduction", "Bar graphs", "Interpreting data"]),
        SyllabusPathJson.Ch("Maps and Locations", ["Cardinal directions", "Grid references", "Scale on maps", "Route maps"]),
        SyllabusPathJson.Ch("Data Through Pictures", ["Pictographs", "Bar graphs with scale", "Drawing conclusions", "Survey analysis"])
    ]);

    /// <summary>
    /// Reached only for class 6. It holds fourteen chapters of four topics each. Because ForClass
    /// picks this method purely by classNum, any generic maths name, such as "maths" or
    /// "statistics", gets this same list when the class is 6.
    /// </summary>
    private static string Math6() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Knowing Our Numbers", ["Comparing large numbers", "Estimation", "Roman numerals", "Use of large numbers in life"]),
        SyllabusPathJson.Ch("Whole Numbers", ["Number line", "Properties of whole numbers", "Patterns in whole numbers", "Predecessor and successor"]),
        SyllabusPathJson.Ch("Playing with Numbers", ["Factors and multiples", "Prime and composite", "HCF and LCM", "Divisibility tests 2–11"]),
        SyllabusPathJson.Ch("Basic Geometrical Ideas", ["Points, lines, rays", "Line segments", "Angles", "Polygons and circles"]),
        SyllabusPathJson.Ch("Understanding Elementary Shapes", ["Types of angles", "Triangles by sides and angles", "Quadrilaterals", "3D shapes: faces, edges, vertices"]),
        SyllabusPathJson.Ch("Integers", ["Representation on number line", "Addition of integers", "Subtraction of integers", "Ordering integers"]),
        SyllabusPathJson.Ch("Fractions", ["Proper, improper, mixed", "Equivalent fractions", "Comparing fractions", "Addition and subtraction"]),
        SyllabusPathJson.Ch("Decimals", ["Tenths and hundredths", "Comparing decimals", "Addition and subtraction", "Money applications"]),
        SyllabusPathJson.Ch("Data Handling", ["Recording data", "Pictographs", "Bar graphs", "Mean of ungrouped data"]),
        SyllabusPathJson.Ch("Mensuration", ["Perimeter of plane figures", "Area of rectangle and square", "Units of area", "Word problems"]),
        SyllabusPathJson.Ch("Algebra", ["Variables and expressions", "Simple equations", "Solution by trial", "Forming equations from statements"]),
        SyllabusPathJson.Ch("Ratio and Proportion", ["Equivalent ratios", "Unitary method", "Sharing in a ratio", "Applications"]),
        SyllabusPathJson.Ch("Symmetry", ["Line symmetry", "Reflection", "Symmetrical figures", "Designing symmetric patterns"]),
        SyllabusPathJson.Ch("Practical Geometry", ["Construction of a circle", "Line segment of given length", "Perpendicular to a line", "Angle of given measure"])
    ]);

    /// <summary>
    /// Reached only for class 7. It holds thirteen chapters, each with four topics. As with the
    /// other class methods, the chapter order here is the order passed to Build, and nothing in
    /// this class sorts or checks it.
    /// </summary>
    private static string Math7() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Integers", ["Properties of integers", "Multiplication and division", "Word problems", "Properties on number line"]),
        SyllabusPathJson.Ch("Fractions and Decimals", ["Multiplication and division of fractions", "Decimal operations", "Word problems", "Reciprocal"]),
        SyllabusPathJson.Ch("Data Handling", ["Mean, median, mode", "Bar graphs", "Chance and probability", "Double bar graphs"]),
        SyllabusPathJson.Ch("Simple Equations", ["Forming equations", "Solving linear equations", "Applications", "Transposition method"]),
        SyllabusPathJson.Ch("Lines and Angles", ["Complementary and supplementary", "Adjacent angles", "Vertically opposite angles", "Parallel lines and transversal"]),
        SyllabusPathJson.Ch("The Triangle and its Properties", ["Medians and altitudes", "Exterior angle property", "Angle sum property", "Types and inequalities"]),
        SyllabusPathJson.Ch("Comparing Quantities", ["Ratio and percent", "Profit and loss", "Simple interest", "Percent increase/decrease"]),
        SyllabusPathJson.Ch("Rational Numbers", ["Definition and standard form", "Representation on number line", "Operations", "Word problems"]),
        SyllabusPathJson.Ch("Perimeter and Area", ["Parallelogram and triangle area", "Circumference of circle", "Area of circle", "Word problems"]),
        SyllabusPathJson.Ch("Algebraic Expressions", ["Terms and coefficients", "Addition and subtraction", "Value of expression", "Simple identities"]),
        SyllabusPathJson.Ch("Exponents and Powers", ["Laws of exponents", "Scientific notation", "Very large and small numbers", "Applications"]),
        SyllabusPathJson.Ch("Symmetry", ["Rotational symmetry", "Order of symmetry", "Line and rotational combined", "Designs"]),
        SyllabusPathJson.Ch("Visualising Solid Shapes", ["Nets of solids", "Faces, edges, vertices", "Oblique sketches", "Isometric sketches"])
    ]);

    /// <summary>
    /// Reached only for class 8. It holds fourteen chapters of four topics each. A subject naming
    /// algebra at class 8, such as "Algebra", never reaches this list, because the paper test in
    /// ForClass returns Algebra10 before the switch runs.
    /// </summary>
    private static string Math8() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Rational Numbers", ["Closure properties", "Representation on number line", "Operations", "Word problems"]),
        SyllabusPathJson.Ch("Linear Equations in One Variable", ["Solving equations", "Variables on both sides", "Reducing to linear form", "Applications"]),
        SyllabusPathJson.Ch("Understanding Quadrilaterals", ["Types of quadrilaterals", "Angle sum property", "Parallelogram properties", "Special parallelograms"]),
        SyllabusPathJson.Ch("Practical Geometry", ["Constructing quadrilaterals", "Special cases", "Verification", "Steps of construction"]),
        SyllabusPathJson.Ch("Data Handling", ["Grouped frequency", "Histogram", "Pie chart", "Probability basics"]),
        SyllabusPathJson.Ch("Squares and Square Roots", ["Perfect squares", "Finding square roots", "Estimation", "Applications"]),
        SyllabusPathJson.Ch("Cubes and Cube Roots", ["Perfect cubes", "Prime factorisation method", "Cube roots", "Applications"]),
        SyllabusPathJson.Ch("Comparing Quantities", ["Compound interest", "Discount", "Sales tax/VAT", "Depreciation"]),
        SyllabusPathJson.Ch("Algebraic Expressions and Identities", ["Multiplication of expressions", "Standard identities", "Factorisation intro", "Division of expressions"]),
        SyllabusPathJson.Ch("Mensuration", ["Surface area: cube, cuboid, cylinder", "Volume of solids", "Combination of solids", "Word problems"]),
        SyllabusPathJson.Ch("Exponents and Powers", ["Negative exponents", "Laws of exponents", "Scientific notation", "Very small numbers"]),
        SyllabusPathJson.Ch("Direct and Inverse Proportion", ["Identification", "Problem solving", "Graphical representation", "Applications"]),
        SyllabusPathJson.Ch("Factorisation", ["Common factors", "Regrouping", "Using identities", "Division of polynomials"]),
        SyllabusPathJson.Ch("Introduction to Graphs", ["Cartesian plane", "Plotting points", "Linear graphs", "Applications"])
    ]);

    /// <summary>
    /// Reached only for class 9. It holds twelve chapters. Polynomials has five topics and every
    /// other chapter four, another case of uneven topic arrays within one Build call.
    /// </summary>
    private static string Math9() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Number Systems", ["Real numbers", "Irrational numbers", "Laws of exponents for reals", "Representing on number line"]),
        SyllabusPathJson.Ch("Polynomials", ["Degree and coefficients", "Zeroes of polynomial", "Remainder theorem", "Factor theorem", "Algebraic identities"]),
        SyllabusPathJson.Ch("Linear Equations in Two Variables", ["Solutions as ordered pairs", "Graph of linear equations", "Applications", "Intercepts"]),
        SyllabusPathJson.Ch("Coordinate Geometry", ["Cartesian system", "Plotting points", "Distance formula", "Section formula"]),
        SyllabusPathJson.Ch("Introduction to Euclid's Geometry", ["Axioms and postulates", "Equivalent versions of fifth postulate", "Definitions", "Theorems"]),
        SyllabusPathJson.Ch("Lines and Angles", ["Types of angles", "Parallel lines and transversal", "Angle sum in triangle", "Lines parallel to same line"]),
        SyllabusPathJson.Ch("Triangles", ["Congruence (SSS, SAS, ASA, RHS)", "Properties of isosceles triangle", "Inequalities in triangle", "Mid-point theorem"]),
        SyllabusPathJson.Ch("Quadrilaterals", ["Angle sum", "Types of quadrilaterals", "Properties of parallelogram", "Mid-point theorem"]),
        SyllabusPathJson.Ch("Circles", ["Chords and arcs", "Angle subtended by chord", "Cyclic quadrilateral", "Equal chords theorem"]),
        SyllabusPathJson.Ch("Heron's Formula", ["Area of triangle", "Application problems", "Area of quadrilateral", "Composite figures"]),
        SyllabusPathJson.Ch("Surface Areas and Volumes", ["Cube and cuboid", "Cylinder", "Cone and sphere", "Combination of solids"]),
        SyllabusPathJson.Ch("Statistics", ["Mean, median, mode (grouped)", "Cumulative frequency", "Ogive", "Graphical representation"])
    ]);

    /// <summary>
    /// Reached only for class 10 with a generic maths name. A class 10 subject mentioning algebra,
    /// geometry, or "math" with "part 1" or "part 2" goes to Algebra10 or Geometry10 instead. It
    /// holds fourteen chapters. Real Numbers and Pair of Linear Equations have five topics and the
    /// rest four, and strings such as "√2", "ax²+bx+c=0", "90°" and "⊥" depend on the source
    /// encoding.
    /// </summary>
    private static string Math10() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Real Numbers", ["Euclid's division lemma", "Fundamental theorem of arithmetic", "Irrationality of √2, √3, √5", "Decimal expansions", "HCF/LCM via factorisation"]),
        SyllabusPathJson.Ch("Polynomials", ["Zeros of polynomial", "Relation between zeros and coefficients", "Division algorithm", "Graphical meaning of zeros"]),
        SyllabusPathJson.Ch("Pair of Linear Equations", ["Graphical method", "Substitution method", "Elimination method", "Cross-multiplication", "Consistency of equations"]),
        SyllabusPathJson.Ch("Quadratic Equations", ["Standard form ax²+bx+c=0", "Solution by factorisation", "Quadratic formula", "Nature of roots (discriminant)"]),
        SyllabusPathJson.Ch("Arithmetic Progressions", ["nth term an = a+(n−1)d", "Sum of n terms Sn", "Applications", "Word problems"]),
        SyllabusPathJson.Ch("Triangles", ["Similarity criteria (AAA, SSS, SAS)", "Areas of similar triangles", "Pythagoras theorem", "Converse of Pythagoras"]),
        SyllabusPathJson.Ch("Coordinate Geometry", ["Distance formula", "Section formula (internal)", "Area of triangle", "Collinearity of points"]),
        SyllabusPathJson.Ch("Introduction to Trigonometry", ["Trigonometric ratios", "Ratios of 0°, 30°, 45°, 60°, 90°", "Complementary angles", "Identities"]),
        SyllabusPathJson.Ch("Applications of Trigonometry", ["Heights and distances", "Angle of elevation", "Angle of depression", "Word problems"]),
        SyllabusPathJson.Ch("Circles", ["Tangent to a circle", "Number of tangents from external point", "Tangent ⊥ radius theorem", "Proofs"]),
        SyllabusPathJson.Ch("Areas Related to Circles", ["Area of sector", "Area of segment", "Combination problems", "Perimeter of sectors"]),
        SyllabusPathJson.Ch("Surface Areas and Volumes", ["Frustum of cone", "Conversion of solids", "Combination of solids", "Word problems"]),
        SyllabusPathJson.Ch("Statistics", ["Mean of grouped data", "Mode of grouped data", "Median of grouped data", "Ogive curves"]),
        SyllabusPathJson.Ch("Probability", ["Classical definition", "Sample space and events", "Complementary events", "Deck and dice problems"])
    ]);

    /// <summary>
    /// Returned for any classNum whenever the lowered subject contains "algebra", or contains both
    /// "math" and "part 1". This test is made before the geometry test and before the switch. It
    /// holds six chapters of five topics each.
    /// </summary>
    private static string Algebra10() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Arithmetic Progression", ["Introduction to sequences", "nth term of AP", "Sum of first n terms", "Applications in daily life", "Word problems"]),
        SyllabusPathJson.Ch("Quadratic Equations", ["Standard form", "Factorisation method", "Completing the square", "Quadratic formula", "Nature of roots"]),
        SyllabusPathJson.Ch("Linear Equations in Two Variables", ["Graphical method", "Substitution and elimination", "Consistency of pair", "Applications", "Word problems"]),
        SyllabusPathJson.Ch("Probability", ["Experimental probability", "Sample space", "Events and outcomes", "Complementary events", "Real-life problems"]),
        SyllabusPathJson.Ch("Statistics", ["Mean of grouped data", "Median (grouped)", "Mode (grouped)", "Ogive graph", "Cumulative frequency"]),
        SyllabusPathJson.Ch("Financial Planning", ["GST basics", "Shares and mutual funds", "SIP and investments", "Loan and simple interest", "Household budgeting"])
    ]);

    /// <summary>
    /// Returned for any classNum when the algebra test fails and the lowered subject contains
    /// "geometry", or both "math" and "part 2". It holds six chapters. Geometric Constructions has
    /// four topics and every other chapter five.
    /// </summary>
    private static string Geometry10() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Similarity", ["Similar triangles", "Basic proportionality theorem (Thales)", "Areas of similar triangles", "Pythagoras theorem", "Applications"]),
        SyllabusPathJson.Ch("Circle", ["Tangent to circle", "Properties of tangents", "Touching circles", "Alternate segment theorem", "Constructions"]),
        SyllabusPathJson.Ch("Coordinate Geometry", ["Slope of a line", "Distance formula", "Section formula", "Equation of line", "Area of triangle"]),
        SyllabusPathJson.Ch("Geometric Constructions", ["Division of line segment", "Tangent to circle from external point", "Similar triangle construction", "Verification steps"]),
        SyllabusPathJson.Ch("Trigonometry", ["Trigonometric ratios", "Complementary angle relations", "Trigonometric identities", "Heights and distances", "Applications"]),
        SyllabusPathJson.Ch("Mensuration", ["Surface area of combinations", "Volume of combinations", "Frustum of cone", "Conversion of solids", "Word problems"])
    ]);

    /// <summary>
    /// Shared by classes 11 and 12 through the "11 or 12" pattern in ForClass, so any change here
    /// alters the result for both classes. It holds six chapters. The first two have four topics
    /// each and the remaining four have five.
    /// </summary>
    private static string Math1112() => SyllabusPathJson.Build(
    [
        SyllabusPathJson.Ch("Relations and Functions", ["Types of relations", "Functions: domain and range", "Inverse trigonometric functions", "Composition of functions"]),
        SyllabusPathJson.Ch("Algebra", ["Matrices and determinants", "Continuity and differentiability", "Adjoint and inverse of matrix", "Solving linear equations using matrices"]),
        SyllabusPathJson.Ch("Calculus", ["Limits and derivatives", "Applications of derivatives", "Indefinite integrals", "Definite integrals", "Differential equations"]),
        SyllabusPathJson.Ch("Vectors and Three-Dimensional Geometry", ["Scalars and vectors", "Scalar and vector products", "Lines in 3D", "Planes in 3D", "Angle between lines/planes"]),
        SyllabusPathJson.Ch("Linear Programming", ["Formulation of LPP", "Graphical method", "Feasible region", "Optimal solution", "Applications"]),
        SyllabusPathJson.Ch("Probability", ["Conditional probability", "Multiplication theorem", "Bayes theorem", "Random variables", "Binomial distribution"])
    ]);
}
