/*
 * Maps a Maharashtra-board class number and subject name to a syllabus JSON string, or null.
 * Resolve lowercases the name for keyword tests and tries three sources in turn with ??: the
 * Balbharati tables here and in SyllabusPathBooksMaharashtraPoints, then the shared math, science
 * and social detail resolvers, then the social fallback keyed by subject alone. Any branch that
 * returns null lets the next source run, and the detail resolvers receive the subject with its
 * original casing.
 */
namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>
/// Balbharati Maharashtra State textbooks as syllabus units when exam boards
/// do not define a unit structure.
/// </summary>
internal static class SyllabusPathBooksMaharashtra
{
    public static string? Resolve(int classNum, string subject)
    {
        var s = subject.ToLowerInvariant();
        // Example: "History & Civics" for class 12 matches the history test, History returns null
        // for 12, and ResolveFallback then gets its turn.
        return ResolveBalbharati(classNum, subject, s)
            ?? ResolveFallback(classNum, subject)
            ?? SyllabusPathDetailSocial.FallbackFor(subject);
    }

    /// <summary>
    /// Order matters: maths, the history names and science are tested before "geography" and
    /// languages, so a name such as "Science and Geography" resolves as science.
    /// </summary>
    static string? ResolveBalbharati(int classNum, string subject, string s)
    {
        // Names such as "Algebra" or "Geometry" are caught here, so they never reach the science
        // or geography tests.
        if (IsMath(s))
            return Math(classNum, subject, s);
        // Only the combined "history & political" and "history & civics" names match. A plain
        // "History" falls through every later test to null and then to ResolveFallback.
        if (s.Contains("history & political") || s.Contains("history & civics"))
            return History(classNum);
        if (IsScience(s))
            return Science(classNum, subject, s);
        if (s.Contains("geography"))
            return Geography(classNum);
        if (s.Contains("english"))
            return English(classNum);
        if (s.Contains("marathi"))
            return Marathi(classNum);
        if (s.Contains("hindi"))
            return Hindi(classNum);
        // Returning null here only skips the EVS test below; Resolve still passes these subjects
        // on to ResolveFallback and the social fallback.
        if (s.Contains("sanskrit") || s.Contains("french") || s.Contains("german") ||
            s.Contains("general knowledge"))
            return null;
        // Classes above 10 skip EVS, so "Environmental Studies" for class 11 returns null and is
        // handled by the fallback chain.
        if (s.Contains("environmental") && classNum <= 10)
            return Evs(classNum, s);

        return null;
    }

    /// <summary>
    /// Each detail resolver gets the subject as given, and the first non-null result wins.
    /// </summary>
    static string? ResolveFallback(int classNum, string subject) =>
        SyllabusPathDetailMath.ForClass(classNum, subject)
        ?? SyllabusPathDetailScience.ForClass(classNum, subject)
        ?? SyllabusPathDetailSocial.Resolve(classNum, subject);

    /// <summary>
    /// "math", "maths" and "statistics" must match exactly ("maths" may also be followed by a part
    /// number), while "mathematic" catches "Mathematics" and "Applied Mathematics" by substring.
    /// </summary>
    static bool IsMath(string s) =>
        s.Contains("algebra") || s.Contains("geometry") || s.Contains("mathematic") ||
        s == "math" || s == "maths" || s.StartsWith("maths part ") ||
        s == "statistics" || s.Contains("applied mathematics");

    /// <summary>
    /// Any name containing "science" matches, so "History & Political Science" is tested for
    /// before this.
    /// </summary>
    static bool IsScience(string s) =>
        s.Contains("science") || s.Contains("general science") || s.Contains("physics") ||
        s.Contains("chemistry") || s.Contains("biology");

    static string? Math(int classNum, string subject, string s)
    {
        // && binds tighter than ||, so any name containing "algebra" matches, as does one
        // containing both "math" and "part 1". These names always get the class 10 Part 1 table
        // whatever classNum is; for example, "Maths Part 1" for class 9 still gets the class 10
        // algebra content.
        if (s.Contains("algebra") || s.Contains("math") && s.Contains("part 1"))
            return SyllabusPathDetailMath.ForClass(10, "Mathematics Part 1 (Algebra)");
        if (s.Contains("geometry") || s.Contains("math") && s.Contains("part 2"))
            return SyllabusPathDetailMath.ForClass(10, "Mathematics Part 2 (Geometry)");

        // Classes 1–5 and 11–12 go to the shared math resolver with the original subject, while
        // 6–9 use the Balbharati point tables.
        if (classNum is >= 1 and <= 5)
            return SyllabusPathDetailMath.ForClass(classNum, subject);

        if (classNum == 6) return Math6();
        if (classNum == 7) return Math7();
        if (classNum == 8) return Math8();
        if (classNum == 9) return Math9();
        // Class 10 with no part named gets Part 1 (Algebra).
        if (classNum == 10) return SyllabusPathDetailMath.ForClass(10, "Mathematics Part 1 (Algebra)");
        if (classNum is 11 or 12) return SyllabusPathDetailMath.ForClass(classNum, subject);
        // Classes outside 1–12 return null, which lets ResolveFallback try.
        return null;
    }

    static string? Science(int classNum, string subject, string s)
    {
        // A science name that includes physics, chemistry or biology skips the Balbharati tables
        // and goes to the shared science resolver, whatever the class.
        if (s.Contains("physics") || s.Contains("chemistry") || s.Contains("biology"))
            return SyllabusPathDetailScience.ForClass(classNum, subject);

        // Part numbers select a class 10 table even for another class, so "Science Part 2" for
        // class 8 returns Science10Part2.
        if (s.Contains("part 1")) return Science10Part1();
        if (s.Contains("part 2")) return Science10Part2();

        if (classNum == 6) return Science6();
        if (classNum is 7 or 8 or 9) return ScienceGeneral(classNum);
        if (classNum == 10) return Science10Part1(); // default to Part 1 for science
        return null;
    }

    static string? Math6() => SyllabusPathBooksMaharashtraPoints.Math6();

    static string? Math7() => SyllabusPathBooksMaharashtraPoints.Math7();

    static string? Math8() => SyllabusPathBooksMaharashtraPoints.Math8();

    static string? Math9() => SyllabusPathBooksMaharashtraPoints.Math9();

    static string? Science6() => SyllabusPathBooksMaharashtraPoints.Science6();

    /// <summary>
    /// Science sends only classes 7, 8 and 9 here, so the default arm serves class 9.
    /// </summary>
    static string? ScienceGeneral(int classNum) => classNum switch
    {
        7 => SyllabusPathBooksMaharashtraPoints.Science7(),
        8 => SyllabusPathBooksMaharashtraPoints.Science8(),
        _ => SyllabusPathBooksMaharashtraPoints.Science9(),
    };

    static string? Science10Part1() => SyllabusPathBooksMaharashtraPoints.Science10Part1();

    static string? Science10Part2() => SyllabusPathBooksMaharashtraPoints.Science10Part2();


    /// <summary>
    /// History and Geography cover only classes 6–10. Other classes return null, so Resolve moves
    /// on to ResolveFallback.
    /// </summary>
    static string? History(int classNum) => classNum switch
    {
        6 => SyllabusPathBooksMaharashtraPoints.History6(),
        7 => SyllabusPathBooksMaharashtraPoints.History7(),
        8 => SyllabusPathBooksMaharashtraPoints.History8(),
        9 => SyllabusPathBooksMaharashtraPoints.History9(),
        10 => SyllabusPathBooksMaharashtraPoints.History10(),
        _ => null,
    };

    static string? Geography(int classNum) => classNum switch
    {
        6 => SyllabusPathBooksMaharashtraPoints.Geography6(),
        7 => SyllabusPathBooksMaharashtraPoints.Geography7(),
        8 => SyllabusPathBooksMaharashtraPoints.Geography8(),
        9 => SyllabusPathBooksMaharashtraPoints.Geography9(),
        10 => SyllabusPathBooksMaharashtraPoints.Geography10(),
        _ => null,
    };

    static string? English(int classNum)
    {
        // The bands are 1–5, then 6–8, and every other value gets the senior table at the end,
        // including classes 9–12 and any number below 1.
        if (classNum is >= 1 and <= 5)
            return SyllabusPathBookJson.Book(
            SyllabusPathBookJson.Bk("Reading",
                "Phonics and sight words", "Comprehension", "Poetry recitation", "Vocabulary"),
            SyllabusPathBookJson.Bk("Writing",
                "Sentence formation", "Paragraph writing", "Letter writing", "Story writing"),
            SyllabusPathBookJson.Bk("Grammar",
                "Nouns and pronouns", "Verbs and tenses", "Adjectives", "Punctuation"),
            SyllabusPathBookJson.Bk("Listening and Speaking",
                "Oral drills", "Show and tell", "Dialogue practice", "Pronunciation"));

        if (classNum is >= 6 and <= 8)
            return SyllabusPathBookJson.Book(
            SyllabusPathBookJson.Bk("Prose — Textbook Chapters",
                "Reading comprehension", "Summary writing", "Character sketch", "Theme analysis"),
            SyllabusPathBookJson.Bk("Poetry — Textbook Poems",
                "Poetic devices", "Central idea", "Appreciation", "Recitation"),
            SyllabusPathBookJson.Bk("Writing Skills",
                "Formal and informal letters", "Essays", "Notice writing", "Message writing"),
            SyllabusPathBookJson.Bk("Grammar",
                "Tenses", "Active and passive voice", "Direct and indirect speech", "Clauses"));

        return SyllabusPathBookJson.Book(
            SyllabusPathBookJson.Bk("Reading Skills",
                "Unseen passages", "Literary extracts", "Vocabulary in context", "Note making"),
            SyllabusPathBookJson.Bk("Writing Skills",
                "Analytical paragraphs", "Formal letters", "Reports and articles", "Speech writing"),
            SyllabusPathBookJson.Bk("Grammar",
                "Tenses and modals", "Subject-verb concord", "Determiners", "Reported speech"),
            SyllabusPathBookJson.Bk("Literature — Prose (Textbook)",
                "Chapter-wise reading", "Character and plot", "Theme and message", "Title justification"),
            SyllabusPathBookJson.Bk("Literature — Poetry (Textbook)",
                "Poetic devices", "Rhyme and rhythm", "Central idea", "Critical appreciation"));
    }

    static string? Marathi(int classNum)
    {
        // Classes 1–5 get the primary table; every other class number gets the textbook-based one.
        if (classNum is >= 1 and <= 5)
            return SyllabusPathBookJson.Book(
                SyllabusPathBookJson.Bk("वर्णमाला",
                    "स्वर आणि व्यंजन", "मात्रा", "लेखन अभ्यास", "वाचन सराव"),
                SyllabusPathBookJson.Bk("वाचन",
                    "कविता", "कथा", "चित्रकथा", "शब्दसंग्रह"),
                SyllabusPathBookJson.Bk("व्याकरण",
                    "नाम", "सर्वनाम", "क्रियापद", "लिंग वचन"),
                SyllabusPathBookJson.Bk("लेखन",
                    "वाक्य", "अनुच्छेद", "पत्र", "निबंध"));

        return SyllabusPathBookJson.Book(
            SyllabusPathBookJson.Bk("पाठ्यपुस्तक — गद्य",
                "अध्याय वाचन", "सारांश", "प्रश्नोत्तरे", "भावार्थ"),
            SyllabusPathBookJson.Bk("पाठ्यपुस्तक — कविता",
                "काव्यसौंदर्य", "अलंकार", "भावार्थ", "कंठस्थ"),
            SyllabusPathBookJson.Bk("व्याकरण",
                "संधी", "समास", "वाक्यरचना", "शब्दप्रकार"),
            SyllabusPathBookJson.Bk("लेखन कौशल्य",
                "पत्रलेखन", "निबंध", "चित्रवर्णन", "अहवाल"));
    }

    /// <summary>
    /// classNum is not read, so every class gets the same four chapters; the grammar chapter is the
    /// only one with five topics.
    /// </summary>
    static string Hindi(int classNum) => SyllabusPathBookJson.Book(
        SyllabusPathBookJson.Bk("वर्णमाला और मात्राएँ",
            "स्वर और व्यंजन", "संयुक्ताक्षर", "लेखन अभ्यास", "उच्चारण"),
        SyllabusPathBookJson.Bk("पाठ्यपुस्तक — पठन",
            "कहानी पठन", "कविता पाठ", "अपठित गद्यांश", "शब्दार्थ"),
        SyllabusPathBookJson.Bk("व्याकरण",
            "संज्ञा", "सर्वनाम", "क्रिया", "विशेषण", "लिंग और वचन"),
        SyllabusPathBookJson.Bk("लेखन",
            "वाक्य लेखन", "अनुच्छेद", "पत्र लेखन", "चित्र वर्णन"));

    static string? Evs(int classNum, string s)
    {
        // Both flags come from the lowercased name and can both be true. Choosing among the EVS
        // tables for the class and part is left to EvsPrimary.
        var part1 = s.Contains("part 1");
        var part2 = s.Contains("part 2");
        return SyllabusPathBooksMaharashtraPoints.EvsPrimary(classNum, part1, part2);
    }
}
