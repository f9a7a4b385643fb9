/*
 * Turns a free-text subject name and a class number into a syllabus outline string built with
 * SyllabusPathJson. Resolve lower-cases the name and runs it through an ordered chain of substring
 * checks, and hands the first match to a private builder. Some builders choose among two or three
 * fixed outlines by class band, and the rest always return one fixed outline. Resolve returns null
 * when nothing matches, while FallbackFor gives any name a one-chapter generic outline headed by
 * that name. No state is kept between calls, and each call runs SyllabusPathJson.Build again.
 */
namespace BellaLio.App.Helpers.SyllabusPath;

/// <summary>
/// Every member is static and reads no shared fields, so callers need no setup and may call in any
/// order.
/// </summary>
internal static class SyllabusPathDetailSocial
{
    /// <summary>
    /// Returns the outline for the first rule whose keywords appear in the subject name, or null
    /// when none do. The checks run top to bottom and the first hit wins, so moving a block changes
    /// which outline some names get. For example, "History &amp; Civics" would reach History
    /// instead of HistoryCivics if the plain "history" check came first. The subject must not be
    /// null, because ToLowerInvariant is called on it directly. classNum is never validated, and
    /// each builder just compares it against its own thresholds.
    /// </summary>
    public static string? Resolve(int classNum, string subject)
    {
        // Only this lower-cased copy is used for matching. English, Computer and OptionalSubject
        // receive the caller's original string, with its original case and spacing.
        var s = subject.ToLowerInvariant();

        // Checked first, so any name containing "english" (for example "English Literature") goes
        // to the English branch before the later Literature check can see it.
        if (s.Contains("english"))
        {
            return English(classNum, subject);
        }

        // "third language" is tested before the Hindi block, whose "other language" keyword would
        // otherwise have no overlap issue here. Whatever the name, a Sanskrit match always wins
        // over Hindi because this check runs earlier.
        if (s.Contains("sanskrit") || s.Contains("third language"))
        {
            return Sanskrit(classNum);
        }

        // Runs before the Hindi block, so "Marathi (Second Language)" gets the Marathi outline
        // even though it also contains "second language".
        if (s.Contains("marathi"))
        {
            return Marathi(classNum);
        }

        // Catches generic language slots as well as Hindi itself, so "Second Language" with no
        // language named resolves to the Hindi outline.
        if (s.Contains("hindi") || s.Contains("second language") || s.Contains("other language"))
        {
            return Hindi(classNum);
        }

        if (s.Contains("french"))
        {
            return French(classNum);
        }

        if (s.Contains("german"))
        {
            return German(classNum);
        }

        if (s.Contains("music"))
        {
            return Music(classNum);
        }

        // Combined history-and-civics names must be caught before both the "social science" and
        // the plain "history" checks below, because "history & civics" also contains "history".
        if (s.Contains("history & political") || s.Contains("history & civics"))
        {
            return HistoryCivics(classNum);
        }

        // Placed before the plain "history" check, so "Social Science (History)" still gets the
        // combined social-science outline.
        if (s.Contains("social science") || s.Contains("social studies"))
        {
            return SocialScience(classNum);
        }

        // Any remaining name containing "history" lands here. For example, "History and Political
        // Science" spelled with "and" does not match the "&" forms above, so it gets History
        // instead of PoliticalScience.
        if (s.Contains("history"))
        {
            return History(classNum);
        }

        if (s.Contains("geography"))
        {
            return Geography(classNum);
        }

        // Only reached by names that contain neither "history" nor "social science", because both
        // of those are tested earlier.
        if (s.Contains("political science"))
        {
            return PoliticalScience(classNum);
        }

        // "Commercial Studies" shares the Economics outline, and because this check runs first it
        // never reaches the commerce checks below.
        if (s.Contains("economics") || s.Contains("commercial studies"))
        {
            return Economics(classNum);
        }

        if (s.Contains("general knowledge"))
        {
            return GeneralKnowledge(classNum);
        }

        // "accounts" is compared for equality, not substring, so only a name that is exactly that
        // word (after lower-casing) matches it here.
        if (s.Contains("book keeping") || s.Contains("accountancy") || s == "accounts")
        {
            return Accountancy();
        }

        // "commerce" is also an exact-match test. "organization of commerce (ocm)" is not equal to
        // "commerce", so it falls through to the Ocm check below instead of getting
        // BusinessStudies.
        if (s.Contains("business studies") || s == "commerce")
        {
            return BusinessStudies();
        }

        // Matches the long form or the bracketed "(ocm)" tag on its own.
        if (s.Contains("organization of commerce") || s.Contains("(ocm)"))
        {
            return Ocm();
        }

        if (s.Contains("secretarial practice"))
        {
            return SecretarialPractice();
        }

        // Groups several technical subjects under one builder. These are plain substring tests, so
        // "ict" or "/ ai" anywhere in the name is enough to match.
        if (s.Contains("computer") || s.Contains("ict") || s.Contains("information technology") ||
            s.Contains("artificial intelligence") || s.Contains("skill subject") || s.Contains("/ ai") ||
            s.Contains("informatics") || s.Contains("biotechnology"))
        {
            return Computer(classNum, subject);
        }

        // "art" is tested as a bare substring, so any name containing those three letters that got
        // past every earlier check resolves here, before the later checks are tried.
        if (s.Contains("art") || s.Contains("fine arts") || s.Contains("supw"))
        {
            return ArtEducation();
        }

        if (s.Contains("physical education"))
        {
            return PhysicalEducation();
        }

        if (s.Contains("environmental education"))
        {
            return EnvironmentalEducation();
        }

        if (s.Contains("entrepreneurship"))
        {
            return Entrepreneurship();
        }

        if (s.Contains("legal studies"))
        {
            return LegalStudies();
        }

        if (s.Contains("psychology"))
        {
            return Psychology();
        }

        if (s.Contains("sociology"))
        {
            return Sociology();
        }

        if (s.Contains("logic"))
        {
            return Logic();
        }

        // Any name containing "english" already returned at the top, so only non-English
        // literature names arrive here.
        if (s.Contains("literature") && !s.Contains("english"))
        {
            return Literature();
        }

        // The trailing space in "other " makes it match "other" followed by another word, not
        // words that merely begin with "other". This block runs last, so "Optional Hindi", for
        // example, already matched Hindi above.
        if (s.Contains("optional") || s.Contains("elective") || s.Contains("vocational") || s.Contains("other "))
        {
            // Passes the caller's unmodified name, so its casing and spacing become the chapter
            // title.
            return OptionalSubject(subject);
        }

        // Null means no rule matched. FallbackFor can then give the same name a generic outline.
        return null;
    }

    /// <summary>
    /// Picks a variant from the original subject using case-insensitive checks, then falls back to
    /// three class bands: up to 5, 6 to 8, and everything above 8.
    /// </summary>
    private static string English(int classNum, string subject)
    {
        // A literature-only name such as "English Literature" goes to the literature outline. A
        // name mentioning both words, such as "English Language and Literature", fails this test
        // because it contains "Language".
        if (subject.Contains("Literature", StringComparison.OrdinalIgnoreCase) &&
            !subject.Contains("Language", StringComparison.OrdinalIgnoreCase))
        {
            return EnglishLiterature(classNum);
        }

        // Any name containing "Language" ends up here, including the combined
        // language-and-literature case rejected above.
        if (subject.Contains("Language", StringComparison.OrdinalIgnoreCase))
        {
            return EnglishLanguage(classNum);
        }

        // The class is not range-checked, so zero or a negative number also gets the primary
        // outline.
        if (classNum <= 5)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Reading", "Phonics and sight words", "Comprehension passages", "Poetry recitation", "Vocabulary building"),
                SyllabusPathJson.Ch("Writing", "Sentence formation", "Paragraph writing", "Letter writing", "Story writing"),
                SyllabusPathJson.Ch("Grammar", "Nouns and pronouns", "Verbs and tenses", "Adjectives and adverbs", "Punctuation"),
                SyllabusPathJson.Ch("Listening and Speaking", "Oral drills", "Show and tell", "Dialogue practice", "Pronunciation"));
        }

        // Covers classes 6 to 8, since 5 and below returned above.
        if (classNum <= 8)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Reading Comprehension", "Unseen passages", "Poetry analysis", "Prose summary", "Inferential questions"),
                SyllabusPathJson.Ch("Writing Skills", "Formal and informal letters", "Essays", "Notice and message", "Story completion"),
                SyllabusPathJson.Ch("Grammar", "Tenses", "Active and passive voice", "Direct and indirect speech", "Clauses"),
                SyllabusPathJson.Ch("Literature", "Textbook prose chapters", "Poetry appreciation", "Character sketch", "Theme analysis"));
        }

        // Every class from 9 upward, with no upper limit, gets this six-chapter outline.
        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Reading Section", "Discursive passages", "Case-based passages", "Literary extracts", "Vocabulary in context"),
            SyllabusPathJson.Ch("Writing Section", "Analytical paragraphs", "Formal letters (complaint, enquiry)", "Articles and reports", "Speech writing"),
            SyllabusPathJson.Ch("Grammar", "Tenses and modals", "Subject-verb concord", "Determiners", "Reported speech"),
            SyllabusPathJson.Ch("Literature — Prose", "First Flight chapters", "Character and plot analysis", "Theme and message", "Title justification"),
            SyllabusPathJson.Ch("Literature — Poetry", "Poetic devices", "Rhyme and rhythm", "Central idea", "Comparative reading"),
            SyllabusPathJson.Ch("Literature — Supplementary", "Footprints without Feet stories", "Moral and values", "Summary writing", "Critical appreciation"));
    }

    /// <summary>
    /// classNum is accepted but not used, so every class gets the same four chapters.
    /// </summary>
    private static string EnglishLanguage(int classNum) =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Composition", "Picture composition", "Email writing", "Notice writing", "Paragraph development"),
            SyllabusPathJson.Ch("Grammar", "Parts of speech", "Tenses", "Transformation of sentences", "Correction of errors"),
            SyllabusPathJson.Ch("Comprehension", "Unseen passage", "Note making", "Summary", "Vocabulary"),
            SyllabusPathJson.Ch("Oral", "Reading aloud", "Debate and discussion", "Listening skills", "Pronunciation"));

    /// <summary>
    /// Like EnglishLanguage, this ignores classNum and always returns the same three chapters.
    /// </summary>
    private static string EnglishLiterature(int classNum) =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Drama", "One-act plays", "Character analysis", "Dialogue and staging", "Theme"),
            SyllabusPathJson.Ch("Poetry", "Poetic devices", "Appreciation", "Central idea", "Comparative study"),
            SyllabusPathJson.Ch("Prose", "Short stories", "Plot and setting", "Moral values", "Author's style"));

    /// <summary>
    /// Uses the same three bands as English: up to 5, 6 to 8, and 9 or more. The Hindi-script
    /// titles and topics are passed to Build exactly as written.
    /// </summary>
    private static string Sanskrit(int classNum)
    {
        if (classNum <= 5)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("वर्णमाला", "स्वर और व्यंजन", "मात्राएँ", "संयुक्ताक्षर", "लेखन अभ्यास"),
                SyllabusPathJson.Ch("पठन", "श्लोक पाठ", "शब्दार्थ", "अनुवाद", "प्रश्नोत्तर"),
                SyllabusPathJson.Ch("व्याकरण", "संज्ञा", "सर्वनाम", "क्रियापद", "लिंग वचन कारक"),
                SyllabusPathJson.Ch("लेखन", "वाक्य रचना", "अनुच्छेद", "चित्र वर्णन", "संस्कृत संवाद"));
        }

        if (classNum <= 8)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("पठन", "गद्य पाठ", "काव्य पाठ", "श्लोक भावार्थ", "अपठित गद्यांश"),
                SyllabusPathJson.Ch("व्याकरण", "संधि", "समास", "कारक", "धातु रूप", "शब्द रूप"),
                SyllabusPathJson.Ch("लेखन", "अनुच्छेद लेखन", "पत्र लेखन", "चित्र वर्णन", "अनुवाद"),
                SyllabusPathJson.Ch("साहित्य", "पाठ्यपुस्तक अध्याय", "कविता कंठस्थ", "लेखक परिचय", "प्रश्नोत्तर"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("अपठित गद्यांश", "अपठित काव्यांश", "भावार्थ", "शब्दार्थ", "प्रश्नोत्तर"),
            SyllabusPathJson.Ch("व्याकरण", "संधि और समास", "कारक और विभक्ति", "धातु रूप", "अव्यय", "वाक्य शुद्धि"),
            SyllabusPathJson.Ch("लेखन कौशल", "अनुच्छेद", "पत्र", "निबंध", "संस्कृत संवाद"),
            SyllabusPathJson.Ch("साहित्य — भास्वती", "गद्य खंड", "काव्य खंड", "अलंकार", "रस और छंद"));
    }

    /// <summary>
    /// Uses three bands split at 5 and 8. Class 8 gets the middle outline and class 9 the top one.
    /// </summary>
    private static string French(int classNum)
    {
        if (classNum <= 5)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Alphabet and Pronunciation", "French letters", "Accent marks", "Greetings", "Numbers 1–20"),
                SyllabusPathJson.Ch("Vocabulary", "Family", "Colours", "Classroom objects", "Days and months"),
                SyllabusPathJson.Ch("Grammar", "Articles (le, la, les)", "Singular and plural", "Simple sentences", "Question words"),
                SyllabusPathJson.Ch("Reading and Writing", "Word recognition", "Copy writing", "Short sentences", "Picture description"));
        }

        if (classNum <= 8)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Communication", "Greetings and introductions", "Daily routine", "School life", "Shopping dialogues"),
                SyllabusPathJson.Ch("Grammar", "Present tense verbs", "Gender of nouns", "Adjectives", "Negation (ne…pas)"),
                SyllabusPathJson.Ch("Vocabulary", "Food and drinks", "Travel and transport", "Weather", "Festivals of France"),
                SyllabusPathJson.Ch("Reading and Writing", "Comprehension passages", "Letter writing", "Paragraph writing", "Translation"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Comprehension", "Unseen passages", "Vocabulary in context", "Summary", "Inference"),
            SyllabusPathJson.Ch("Grammar", "Tenses (présent, passé composé, futur)", "Pronouns", "Prepositions", "Conditional mood"),
            SyllabusPathJson.Ch("Writing", "Formal and informal letters", "Essays", "Dialogue writing", "Translation (French–English)"),
            SyllabusPathJson.Ch("Literature", "Textbook prose chapters", "Poetry appreciation", "Author background", "Theme analysis"));
    }

    /// <summary>
    /// Only two bands: classes up to 8 share the introductory outline, and 9 or more get the
    /// advanced one.
    /// </summary>
    private static string German(int classNum)
    {
        if (classNum <= 8)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Alphabet and Sounds", "German letters (ä, ö, ü, ß)", "Pronunciation", "Greetings", "Numbers"),
                SyllabusPathJson.Ch("Vocabulary", "Family and home", "School", "Hobbies", "Food"),
                SyllabusPathJson.Ch("Grammar", "Articles (der, die, das)", "Present tense", "Word order", "Plural forms"),
                SyllabusPathJson.Ch("Reading and Writing", "Simple texts", "Sentence building", "Picture description", "Short dialogues"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Comprehension", "Unseen passages", "Vocabulary", "Summary", "Contextual meaning"),
            SyllabusPathJson.Ch("Grammar", "Cases (nominativ, akkusativ, dativ)", "Tenses", "Modal verbs", "Subordinate clauses"),
            SyllabusPathJson.Ch("Writing", "Letters and emails", "Essays", "Dialogues", "Translation"),
            SyllabusPathJson.Ch("Literature", "Textbook chapters", "Poetry basics", "Cultural notes", "Appreciation"));
    }

    /// <summary>
    /// classNum is ignored, so every class gets the same four chapters.
    /// </summary>
    private static string Music(int classNum) =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Theory", "Swaras and saptak", "Taals and lay", "Musical instruments", "Notation basics"),
            SyllabusPathJson.Ch("Vocal", "Warm-up exercises", "Simple ragas", "Patriotic and folk songs", "Group singing"),
            SyllabusPathJson.Ch("Appreciation", "Famous composers", "Indian classical music", "Western music intro", "Music and emotions"),
            SyllabusPathJson.Ch("Practical", "Rhythm clapping", "Sargam practice", "Performance etiquette", "School programmes"));

    /// <summary>
    /// Also serves generic "second language" and "other language" names routed here by Resolve. The
    /// bands are split at 5 and 8, and the top band has five chapters.
    /// </summary>
    private static string Hindi(int classNum)
    {
        if (classNum <= 5)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("वर्णमाला और मात्राएँ", "स्वर और व्यंजन", "मात्राएँ और संयुक्ताक्षर", "वर्ण लेखन", "शब्द निर्माण"),
                SyllabusPathJson.Ch("पठन", "कहानी पठन", "कविता पाठ", "अपठित गद्यांश", "शब्दार्थ"),
                SyllabusPathJson.Ch("व्याकरण", "संज्ञा", "सर्वनाम", "क्रिया", "विशेषण", "लिंग, वचन, कारक"),
                SyllabusPathJson.Ch("लेखन", "वाक्य लेखन", "अनुच्छेद", "पत्र लेखन", "चित्र वर्णन"));
        }

        if (classNum <= 8)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("पठन", "गद्य पाठ", "काव्य पाठ", "अपठित गद्यांश", "प्रश्नोत्तर"),
                SyllabusPathJson.Ch("लेखन", "अनौपचारिक पत्र", "औपचारिक पत्र", "निबंध लेखन", "चित्र वर्णन"),
                SyllabusPathJson.Ch("व्याकरण", "संधि", "समास", "अलंकार (उपमा, रूपक)", "मुहावरे और लोकोक्तियाँ"),
                SyllabusPathJson.Ch("रचनात्मक लेखन", "कहानी लेखन", "नाटक पठन", "संवाद लेखन", "सार लेखन"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("अपठित गद्यांश", "अपठित काव्यांश", "भावार्थ", "शब्दार्थ", "प्रश्नोत्तर"),
            SyllabusPathJson.Ch("लेखन कौशल", "अनौपचारिक पत्र", "औपचारिक पत्र", "निबंध", "विज्ञापन और लेख"),
            SyllabusPathJson.Ch("व्याकरण", "रस, छंद, अलंकार", "वाक्य शुद्धि", "अनुवाद", "कारक और समास"),
            SyllabusPathJson.Ch("साहित्य — क्षितिज", "गद्य खंड विश्लेषण", "काव्य खंड विश्लेषण", "लेखक परिचय", "संदेश"),
            SyllabusPathJson.Ch("साहित्य — कृतिका", "पूरक पाठ", "पात्र चित्रण", "प्रसंग", "मूल्य आधारित प्रश्न"));
    }

    /// <summary>
    /// Only two bands: up to 5, and everything above 5 including secondary classes.
    /// </summary>
    private static string Marathi(int classNum)
    {
        if (classNum <= 5)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("वर्णमाला", "स्वर", "व्यंजन", "मात्रा", "लेखन अभ्यास"),
                SyllabusPathJson.Ch("वाचन", "कविता", "कथा", "चित्रकथा", "शब्दसंग्रह"),
                SyllabusPathJson.Ch("व्याकरण", "नाम", "सर्वनाम", "क्रियापद", "विशेषण", "लिंग वचन"),
                SyllabusPathJson.Ch("लेखन", "वाक्य", "अनुच्छेद", "पत्र", "निबंध"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("वाचन आणि लेखन", "अपठित गद्यांश", "काव्य पाठ", "निबंध लेखन", "पत्र लेखन"),
            SyllabusPathJson.Ch("व्याकरण", "संधी", "समास", "अलंकार", "मुहावरे"),
            SyllabusPathJson.Ch("साहित्य", "पाठ्य पुस्तकातील प्रकरणे", "कविता विश्लेषण", "लेखक परिचय", "प्रश्नोत्तर"),
            SyllabusPathJson.Ch("निबंध आणि रचना", "वर्णनात्मक निबंध", "विचारवंत निबंध", "चर्चा", "भाषण"));
    }

    /// <summary>
    /// Tests from the top down with &gt;=, so class 9 or higher hits the first branch. Classes 6 to
    /// 8 get the three-part history/geography/civics outline, and anything below 6, including zero
    /// or negative, gets the primary outline.
    /// </summary>
    private static string SocialScience(int classNum)
    {
        if (classNum >= 9)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("History Overview", "Nationalism in Europe", "Nationalism in India", "Global world", "Print culture"),
                SyllabusPathJson.Ch("Geography Overview", "Resources and development", "Agriculture", "Industries", "Lifelines of economy"),
                SyllabusPathJson.Ch("Political Science Overview", "Power sharing", "Federalism", "Democracy and diversity", "Political parties"),
                SyllabusPathJson.Ch("Economics Overview", "Development", "Sectors of economy", "Money and credit", "Globalisation"));
        }

        if (classNum >= 6)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("History", "Ancient civilisations", "Medieval India", "Mughal empire", "British rule", "Freedom struggle"),
                SyllabusPathJson.Ch("Geography", "Globe and maps", "Climate and vegetation", "Natural resources", "Agriculture and industries"),
                SyllabusPathJson.Ch("Civics", "Democracy and government", "Panchayati Raj", "Rights and duties", "Equality and justice"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Family and Community", "Relationships", "Neighbourhood", "Festivals", "Good citizenship"),
            SyllabusPathJson.Ch("Our Country", "States and capitals", "National symbols", "Freedom fighters", "Constitution basics"),
            SyllabusPathJson.Ch("Environment", "Water and air", "Forests", "Wildlife", "Conservation"));
    }

    /// <summary>
    /// Has three bands, but the top band is handed off to History rather than built here.
    /// </summary>
    private static string HistoryCivics(int classNum)
    {
        if (classNum >= 9)
        {
            // History applies its own ">= 9" test, and since classNum is at least 9 here, the
            // result is History's senior outline. Changing History's threshold would change this
            // branch too.
            return History(classNum);
        }

        if (classNum >= 6)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("History — Ancient India", "Harappan civilisation", "Vedic period", "Mauryan empire", "Gupta age"),
                SyllabusPathJson.Ch("History — Medieval India", "Delhi Sultanate", "Mughal empire", "Bhakti and Sufi movements", "Regional kingdoms"),
                SyllabusPathJson.Ch("History — Modern India", "British expansion", "1857 revolt", "National movement", "Independence"),
                SyllabusPathJson.Ch("Civics — Democracy and Government", "Meaning of democracy", "Elections and voting", "Legislature and executive", "Judiciary"),
                SyllabusPathJson.Ch("Civics — Rights and Duties", "Fundamental rights", "Fundamental duties", "Local self-government", "Equality and justice"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("History — Our Past", "Family and community", "Local history", "National symbols", "Freedom fighters"),
            SyllabusPathJson.Ch("Civics — Good Citizenship", "Rules at school and home", "Helping others", "Festivals and unity", "Safety and responsibility"));
    }

    /// <summary>
    /// Only two bands. Every class below 9 gets the same ancient/medieval/modern outline.
    /// </summary>
    private static string History(int classNum)
    {
        if (classNum >= 9)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("The Rise of Nationalism in Europe", "French Revolution", "Liberal nationalism", "Unification of Italy", "Unification of Germany"),
                SyllabusPathJson.Ch("Nationalism in India", "First World War impact", "Non-Cooperation Movement", "Civil Disobedience", "Quit India", "Partition"),
                SyllabusPathJson.Ch("The Making of a Global World", "Silk routes", "Colonial economy", "Great Depression", "Globalisation in history"),
                SyllabusPathJson.Ch("Print Culture and the Modern World", "Print in Europe", "Print in India", "Religious reform", "New reading public"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Ancient India", "Harappan civilisation", "Vedic period", "Mauryan empire", "Gupta age"),
            SyllabusPathJson.Ch("Medieval India", "Delhi Sultanate", "Mughal empire", "Bhakti and Sufi movements", "Regional kingdoms"),
            SyllabusPathJson.Ch("Modern India", "British expansion", "1857 revolt", "National movement", "Independence and partition"));
    }

    /// <summary>
    /// Classes 9 and up get the seven-chapter outline, and every lower class gets the same three
    /// chapters.
    /// </summary>
    private static string Geography(int classNum)
    {
        if (classNum >= 9)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Resources and Development", "Types of resources", "Land use", "Soil conservation", "Sustainable development"),
                SyllabusPathJson.Ch("Forest and Wildlife", "Biodiversity", "Conservation projects", "Stakeholders", "Joint forest management"),
                SyllabusPathJson.Ch("Water Resources", "Multipurpose projects", "Rainwater harvesting", "Water conflicts", "Dam debates"),
                SyllabusPathJson.Ch("Agriculture", "Types of farming", "Major crops", "Technological reforms", "Food security"),
                SyllabusPathJson.Ch("Minerals and Energy", "Conventional energy", "Non-conventional energy", "Mineral distribution", "Conservation"),
                SyllabusPathJson.Ch("Manufacturing Industries", "Agro-based industries", "Steel and textile", "Industrial pollution", "NTM"),
                SyllabusPathJson.Ch("Lifelines of National Economy", "Roadways and railways", "Pipelines", "Ports and airports", "Communication networks"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Globe and Maps", "Latitudes and longitudes", "Heat zones", "Time zones", "Map symbols"),
            SyllabusPathJson.Ch("Physical Features", "Mountains, plateaus, plains", "Rivers and drainage", "Climate", "Natural vegetation"),
            SyllabusPathJson.Ch("Human Geography", "Population", "Settlements", "Occupations", "Transport and trade"));
    }

    /// <summary>
    /// Split at class 9 in the same way as History and Geography.
    /// </summary>
    private static string PoliticalScience(int classNum)
    {
        if (classNum >= 9)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Power Sharing", "Belgium and Sri Lanka", "Forms of power sharing", "Horizontal and vertical", "Decentralisation"),
                SyllabusPathJson.Ch("Federalism", "Features of federalism", "Centre-state relations", "Linguistic states", "Local government"),
                SyllabusPathJson.Ch("Democracy and Diversity", "Overlapping differences", "Cross-cutting differences", "Politics of social divisions", "Case studies"),
                SyllabusPathJson.Ch("Gender, Religion and Caste", "Gender division", "Communalism", "Caste in politics", "Secular state"),
                SyllabusPathJson.Ch("Political Parties", "Functions of parties", "National parties", "State parties", "Challenges to parties"),
                SyllabusPathJson.Ch("Outcomes of Democracy", "Accountability", "Economic growth", "Inequality", "Dignity and freedom"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Democracy", "Meaning of democracy", "Features of democracy", "Elections", "Media"),
            SyllabusPathJson.Ch("Government", "Legislature", "Executive", "Judiciary", "Separation of powers"),
            SyllabusPathJson.Ch("Rights", "Fundamental rights", "Duties of citizens", "Child rights", "Equality"));
    }

    /// <summary>
    /// Three bands: 11 and up get the micro/macro outline, 9 and 10 the development outline, and
    /// everything below 9 the basic two chapters. For example, class 10 fails the first test and
    /// passes the second.
    /// </summary>
    private static string Economics(int classNum)
    {
        if (classNum >= 11)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Introduction", "Scarcity and choice", "Central problems", "PPC curve", "Micro vs macro"),
                SyllabusPathJson.Ch("Consumer Behaviour", "Utility", "Demand and law of demand", "Elasticity", "Indifference curves"),
                SyllabusPathJson.Ch("Producer Behaviour", "Production function", "Cost curves", "Supply", "Revenue"),
                SyllabusPathJson.Ch("Market Forms", "Perfect competition", "Monopoly", "Monopolistic competition", "Oligopoly"),
                SyllabusPathJson.Ch("National Income", "GDP and GNP", "Methods of measurement", "Inflation", "Unemployment"),
                SyllabusPathJson.Ch("Money and Banking", "Functions of money", "Commercial banks", "RBI", "Monetary policy"),
                SyllabusPathJson.Ch("Government Budget", "Revenue and capital budget", "Fiscal deficit", "Taxation", "Public expenditure"));
        }

        if (classNum >= 9)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Development", "Development goals", "Per capita income", "HDI", "Sustainability"),
                SyllabusPathJson.Ch("Sectors of the Indian Economy", "Primary, secondary, tertiary", "Organised vs unorganised", "Employment", "MGNREGA"),
                SyllabusPathJson.Ch("Money and Credit", "Money as medium of exchange", "Formal sector credit", "Self-help groups", "RBI role"),
                SyllabusPathJson.Ch("Globalisation and the Indian Economy", "MNCs", "Foreign trade", "WTO", "Impact on workers"),
                SyllabusPathJson.Ch("Consumer Rights", "Consumer movement", "COPRA 1986", "Consumer forums", "Standardisation marks"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Basic Economics", "Needs and wants", "Goods and services", "Occupations", "Barter and money"),
            SyllabusPathJson.Ch("Our Economy", "Agriculture", "Industries", "Trade", "Government services"));
    }

    /// <summary>
    /// classNum is accepted but unused, so the outline is the same at every class.
    /// </summary>
    private static string GeneralKnowledge(int classNum) =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("India and the World", "National symbols", "States and capitals", "Important days", "Famous personalities"),
            SyllabusPathJson.Ch("Science in Daily Life", "Health and hygiene", "Transport and communication", "Safety rules", "Environment care"),
            SyllabusPathJson.Ch("Current Awareness", "Local community", "Good habits", "Quiz preparation", "Map skills"));

    /// <summary>
    /// Takes no class number, and Resolve never passes one, so every class gets the same eight
    /// chapters.
    /// </summary>
    private static string Accountancy() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Introduction to Accounting", "Objectives of accounting", "GAAP", "Users of accounting information", "Branches of accounting"),
            SyllabusPathJson.Ch("Theory Base", "Accounting concepts", "Accounting principles", "Double entry system", "Journal and ledger"),
            SyllabusPathJson.Ch("Recording Transactions", "Source documents", "Journal entries", "Ledger posting", "Trial balance"),
            SyllabusPathJson.Ch("Bank Reconciliation", "Need for BRS", "Causes of difference", "Preparing BRS", "Adjustments"),
            SyllabusPathJson.Ch("Depreciation", "Straight line method", "Written down value", "Provision for depreciation", "Asset disposal"),
            SyllabusPathJson.Ch("Financial Statements", "Trading account", "Profit and loss account", "Balance sheet", "Adjustments"),
            SyllabusPathJson.Ch("Partnership Accounts", "Admission of partner", "Retirement of partner", "Dissolution", "Goodwill"),
            SyllabusPathJson.Ch("Company Accounts", "Issue of shares", "Issue of debentures", "Redemption", "Financial statement analysis"));

    /// <summary>
    /// Fixed outline with no class input. It is reached only through the "business studies"
    /// substring or an exact "commerce" name.
    /// </summary>
    private static string BusinessStudies() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Nature and Purpose of Business", "Economic and social objectives", "Business risks", "Profession vs employment", "Forms of business"),
            SyllabusPathJson.Ch("Forms of Business Organisation", "Sole proprietorship", "Partnership", "Company", "Cooperative society"),
            SyllabusPathJson.Ch("Public and Global Enterprises", "PSU", "MNCs", "Joint ventures", "Privatisation and globalisation"),
            SyllabusPathJson.Ch("Business Services", "Banking services", "Insurance", "Communication", "Warehousing"),
            SyllabusPathJson.Ch("Management", "Principles of management", "Planning", "Organising", "Staffing, directing, controlling"),
            SyllabusPathJson.Ch("Marketing", "Marketing management", "4 Ps of marketing", "Consumer protection", "Advertising"),
            SyllabusPathJson.Ch("Finance and Trade", "Financial markets", "Stock exchange", "International business", "Export-import basics"));

    /// <summary>
    /// Fixed outline for names matched by the Ocm rule in Resolve.
    /// </summary>
    private static string Ocm() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Forms of Business Organisation", "Sole trader", "Partnership deed", "Company formation", "Cooperative"),
            SyllabusPathJson.Ch("Management Functions", "Planning", "Organising", "Staffing", "Directing and controlling"),
            SyllabusPathJson.Ch("Business Environment", "Economic environment", "Social environment", "Political environment", "Technology"),
            SyllabusPathJson.Ch("Business Services", "Banking", "Insurance types", "Transport", "Warehousing"),
            SyllabusPathJson.Ch("Emerging Trends", "E-business", "Outsourcing", "Ethics in business", "Social responsibility"));

    /// <summary>
    /// Fixed four-chapter outline with no class variation.
    /// </summary>
    private static string SecretarialPractice() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Office Organisation", "Departmentation", "Records management", "Office layout", "Office machines"),
            SyllabusPathJson.Ch("Correspondence", "Business letters", "Reports", "Notices and agendas", "Email correspondence"),
            SyllabusPathJson.Ch("Meetings", "Types of meetings", "Notice and agenda", "Minutes writing", "Resolutions"),
            SyllabusPathJson.Ch("Secretarial Duties", "Filing systems", "Documentation", "Coordination", "Confidentiality"));

    /// <summary>
    /// Two bands split at class 11. The subject argument is not read, so every name routed here by
    /// Resolve, from ICT to biotechnology, gets the same outline for its band.
    /// </summary>
    private static string Computer(int classNum, string subject)
    {
        if (classNum >= 11)
        {
            return SyllabusPathJson.Build(
                SyllabusPathJson.Ch("Computer Fundamentals", "Number systems", "Boolean algebra", "Computer organisation", "Memory hierarchy"),
                SyllabusPathJson.Ch("Programming", "Python/C++ basics", "Control structures", "Functions", "Arrays and strings"),
                SyllabusPathJson.Ch("Data Structures", "Stacks and queues", "Linked lists", "Trees", "Sorting algorithms"),
                SyllabusPathJson.Ch("Databases", "SQL queries", "Relational model", "Normalisation", "Transactions"),
                SyllabusPathJson.Ch("Networking", "OSI model", "TCP/IP", "Cyber safety", "Cloud computing intro"));
        }

        return SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Basics of IT", "Hardware components", "Software types", "Operating system", "File management"),
            SyllabusPathJson.Ch("Word Processing", "Document formatting", "Tables and mail merge", "Styles and templates", "Collaboration"),
            SyllabusPathJson.Ch("Spreadsheets", "Formulas and functions", "Charts", "Pivot tables", "Data validation"),
            SyllabusPathJson.Ch("Digital Presentation", "Slide design principles", "Animation and transitions", "Multimedia", "Delivery skills"),
            SyllabusPathJson.Ch("Internet and Safety", "Web browsing", "Email etiquette", "Cyber safety", "Digital footprint", "Responsible netizen"),
            SyllabusPathJson.Ch("Programming Basics", "Algorithms", "Flowcharts", "Introduction to coding", "Debugging"));
    }

    /// <summary>
    /// Fixed outline shared by every name that reaches the "art", "fine arts" or "supw" check.
    /// </summary>
    private static string ArtEducation() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Visual Arts", "Drawing and shading", "Colour theory", "Poster design", "Folk art of Maharashtra", "Art appreciation"),
            SyllabusPathJson.Ch("Performing Arts", "Rhythm and movement", "Folk songs", "Drama basics", "Stage etiquette", "Music appreciation"),
            SyllabusPathJson.Ch("Craft", "Paper craft", "Clay modelling", "Warli art", "Rangoli", "Best out of waste"));

    /// <summary>
    /// Fixed outline with no class variation.
    /// </summary>
    private static string PhysicalEducation() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Health and Fitness", "Warm-up and cool-down", "Yoga asanas", "Surya namaskar", "Nutrition for athletes", "Hydration"),
            SyllabusPathJson.Ch("Sports Skills", "Kho-kho", "Kabaddi", "Cricket basics", "Athletics", "Team spirit and fair play"),
            SyllabusPathJson.Ch("Safety and Wellness", "Sports injuries", "RICE method", "Personal hygiene", "Substance abuse awareness", "Mental wellness"));

    /// <summary>
    /// Fixed outline with no class variation.
    /// </summary>
    private static string EnvironmentalEducation() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Environment and Sustainability", "Ecosystems", "Pollution control", "Climate change", "Sustainable development goals"),
            SyllabusPathJson.Ch("Biodiversity", "Conservation", "Wildlife protection", "Forest resources", "Water conservation"),
            SyllabusPathJson.Ch("Citizen Action", "Waste segregation", "Energy saving", "Community projects", "Environmental laws in India"));

    /// <summary>
    /// Fixed three-chapter outline with no class variation.
    /// </summary>
    private static string Entrepreneurship() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Entrepreneurial Mindset", "Idea generation", "Innovation", "Risk taking", "Opportunity identification"),
            SyllabusPathJson.Ch("Business Planning", "Business plan components", "Market research", "Finance planning", "Legal formalities"),
            SyllabusPathJson.Ch("Enterprise Skills", "Marketing basics", "Customer relations", "Growth strategies", "Social entrepreneurship"));

    /// <summary>
    /// Fixed two-chapter outline with no class variation.
    /// </summary>
    private static string LegalStudies() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Indian Legal System", "Constitution and law", "Courts hierarchy", "Rights of citizens", "Legal procedures"),
            SyllabusPathJson.Ch("Contemporary Issues", "Consumer protection", "Cyber law basics", "Human rights", "ADR mechanisms"));

    /// <summary>
    /// Fixed five-chapter outline with no class variation.
    /// </summary>
    private static string Psychology() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Foundations", "What is psychology?", "Methods of enquiry", "Ethics", "Schools of thought"),
            SyllabusPathJson.Ch("Human Development", "Life span development", "Adolescence", "Moral development", "Cognitive development"),
            SyllabusPathJson.Ch("Learning and Memory", "Classical conditioning", "Operant conditioning", "Memory systems", "Forgetting"),
            SyllabusPathJson.Ch("Individual Differences", "Intelligence theories", "Personality", "Psychological disorders intro", "Therapy basics"),
            SyllabusPathJson.Ch("Social Behaviour", "Attitudes", "Group behaviour", "Pro-social behaviour", "Stress management"));

    /// <summary>
    /// Fixed three-chapter outline with no class variation.
    /// </summary>
    private static string Sociology() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Society and Culture", "Social institutions", "Culture and socialisation", "Social change", "Social problems"),
            SyllabusPathJson.Ch("Indian Society", "Caste and class", "Family and kinship", "Rural and urban communities", "Social movements"),
            SyllabusPathJson.Ch("Research Methods", "Surveys and interviews", "Case studies", "Data interpretation", "Ethics in research"));

    /// <summary>
    /// Fixed two-chapter outline with no class variation.
    /// </summary>
    private static string Logic() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Reasoning Basics", "Statements and arguments", "Syllogisms", "Logical fallacies", "Critical thinking"),
            SyllabusPathJson.Ch("Applications", "Puzzle solving", "Decision making", "Debate skills", "Problem analysis"));

    /// <summary>
    /// Only non-English literature names reach this. English ones return from English before the
    /// Literature check in Resolve.
    /// </summary>
    private static string Literature() =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch("Prose", "Short stories", "Novel extracts", "Character analysis", "Themes"),
            SyllabusPathJson.Ch("Poetry", "Poetic devices", "Appreciation", "Recitation", "Comparison"),
            SyllabusPathJson.Ch("Drama", "One-act plays", "Dialogue and staging", "Plot structure", "Performance"));

    /// <summary>
    /// Builds a single chapter titled with the given name, followed by five generic topics. The
    /// name is used as given, so an empty string gives an untitled chapter.
    /// </summary>
    private static string OptionalSubject(string name) =>
        SyllabusPathJson.Build(
            SyllabusPathJson.Ch(name, "Syllabus overview", "Core concepts and definitions", "Skills and applications", "Practical/project work", "Assessment pattern"));

    /// <summary>
    /// Trims surrounding whitespace before building, unlike Resolve's optional-subject path, which
    /// passes the name untrimmed. So "  Dance " yields a chapter titled "Dance". Calling Trim on a
    /// null subject would throw.
    /// </summary>
    public static string FallbackFor(string subject) => OptionalSubject(subject.Trim());
}
