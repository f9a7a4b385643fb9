/*
 * Holds the fixed catalogues the app builds screens and API requests from: the home grid of
 * learning modes, a map from each mode's client id to its API tool name, the question-paper
 * formats and the talk-mode AI choices. It also holds a few tool-name strings. Every member is a
 * constant or a static readonly field set inline, and nothing is loaded from disk or network. A
 * mode's HomeApps Id is the key used for it in ToolApiNames, and the display strings here repeat
 * titles found in HomeApps.
 */
namespace BellaLio.App.Helpers;

/// <summary>
/// The class has no methods; the lists are arrays exposed as IReadOnlyList, and ToolApiNames is a
/// plain Dictionary keyed by client id.
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// This is the same text as the Title of the depression_control_buddy tile and that id's value
    /// in ToolApiNames. Editing one of the three without the others leaves them different.
    /// </summary>
    public const string ToolMentalWellness = "Mental Wellness";
    /// <summary>
    /// This matches the API tool name for write_check in ToolApiNames, not the tile title; the
    /// ampersand form shown on the tile is ToolDisplayWriteCheck.
    /// </summary>
    public const string ToolWriteCheck = "WriteCheck";
    /// <summary>
    /// This matches the Title of the write_check tile in HomeApps, so it differs from
    /// ToolWriteCheck only by the ampersand.
    /// </summary>
    public const string ToolDisplayWriteCheck = "Write&Check";
    /// <summary>
    /// This matches the Title of the study_master tile, whose API tool name in ToolApiNames is
    /// StudyMaster instead.
    /// </summary>
    public const string ToolDisplayCourses = "Courses";
    /// <summary>
    /// This matches the Title of the learn_lang tile, whose API tool name in ToolApiNames is
    /// LearnLang.
    /// </summary>
    public const string ToolDisplayLanguageCourses = "Language Courses";

    /// <summary>Home grid — all core learning modes.</summary>
    public static readonly IReadOnlyList<Models.HomeAppItem> HomeApps = new[]
    {
        new Models.HomeAppItem
        {
            // HomeApps holds 24 tiles, and workshop is the only one with Locked set to true. Every
            // Id except syllabus_path is also a key in ToolApiNames. The API names often differ
            // from the titles: debate_master is Debate Master while its tile says Debate, and
            // career_launch adds Interview. Some IconGlyph and ColorHex values repeat; be_my and
            // personality_development share a glyph, as do recall_guru and logic_booster.
            Id = "study_master",
            Title = "Courses",
            Subtitle = "Learn any subject with structured lessons, practice, and an AI tutor.",
            IconGlyph = "\uE82D",
            ColorHex = "#059669",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "syllabus_path",
            Title = "MyBook",
            Subtitle = "Study Class 1–12 board textbooks chapter by chapter, with explanations.",
            IconGlyph = "\uE736",
            ColorHex = "#0284C7",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "learn_lang",
            Title = "Language Courses",
            Subtitle = "Learn a new language using a language you already know as your bridge.",
            IconGlyph = "\uE774",
            ColorHex = "#0D9488",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "debate_master",
            Title = "Debate",
            Subtitle = "Practice live debates with an AI opponent and strengthen your arguments.",
            IconGlyph = "\uE7C1",
            ColorHex = "#DC2626",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "test",
            Title = "Test",
            Subtitle = "Create a timed exam, sit it, then review scores and where you went wrong.",
            IconGlyph = "\uE8A5",
            ColorHex = "#2563EB",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "recall_guru",
            Title = "Recall Guru",
            Subtitle = "Memorize topics with timed recall drills and spaced repetition.",
            IconGlyph = "\uE82F",
            ColorHex = "#D97706",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "be_my",
            Title = "Be My",
            Subtitle = "Role-play a teacher, interviewer, or study partner for any scenario.",
            IconGlyph = "\uE77B",
            ColorHex = "#0F766E",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "confidence_booster",
            Title = "Confidence Booster",
            Subtitle = "Guided speaking practice so you sound clearer and more sure of yourself.",
            IconGlyph = "\uEB0F",
            ColorHex = "#16A34A",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "personality_development",
            Title = "Personality Development",
            Subtitle = "Coaching for leadership, communication, and personal growth.",
            IconGlyph = "\uE77B",
            ColorHex = "#7C3AED",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "depression_control_buddy",
            Title = "Mental Wellness",
            Subtitle = "Calm, supportive check-ins when you need someone to talk to.",
            IconGlyph = "\uEB51",
            ColorHex = "#DB2777",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "goal_achiever",
            Title = "Goal Achiever",
            Subtitle = "Turn a goal into a step-by-step roadmap you can follow each week.",
            IconGlyph = "\uE734",
            ColorHex = "#059669",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "researcher",
            Title = "Researcher",
            Subtitle = "Explore a topic and get a structured research brief with key findings.",
            IconGlyph = "\uE721",
            ColorHex = "#EA580C",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "supervisor",
            Title = "Supervisor",
            Subtitle = "Get coaching and review as you work through tasks and assignments.",
            IconGlyph = "\uE7C3",
            ColorHex = "#6366F1",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "logic_booster",
            Title = "Logic Booster",
            Subtitle = "Sharpen reasoning with one puzzle at a time, from easy to hard.",
            IconGlyph = "\uE82F",
            ColorHex = "#CA8A04",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "teachers",
            Title = "Teachers",
            Subtitle = "Generate unit plans, lessons, worksheets, and tests — then export PDFs.",
            IconGlyph = "\uE716",
            ColorHex = "#EA580C",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "career_launch",
            Title = "Career Launch",
            Subtitle = "Build a resume, export a PDF, and practice scored mock interviews.",
            IconGlyph = "\uE7C5",
            ColorHex = "#2563EB",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "stagepro",
            Title = "StagePro",
            Subtitle = "Rehearse speeches and performances with live AI feedback.",
            IconGlyph = "\uE720",
            ColorHex = "#DB2777",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "codehub_projects",
            Title = "Codehub Projects + Mentorship",
            Subtitle = "Internship-style coding projects with mentorship on Codehub.",
            IconGlyph = "\uE8F1",
            ColorHex = "#0F766E",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "codehub_learning",
            Title = "Codehub Learning",
            Subtitle = "Programming courses and a learning dashboard on Codehub.",
            IconGlyph = "\uE7BE",
            ColorHex = "#0284C7",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "write_check",
            Title = "Write&Check",
            Subtitle = "Get feedback on clarity, structure, grammar, and tone in your writing.",
            IconGlyph = "\uE70F",
            ColorHex = "#0284C7",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "bellalio_coder",
            Title = "Coder",
            Subtitle = "Write, compile, and debug code in a guided lab with AI help.",
            IconGlyph = "\uE943",
            ColorHex = "#7C3AED",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "habit_craft",
            Title = "Habit Craft",
            Subtitle = "Design daily habits and keep your routines on track.",
            IconGlyph = "\uE823",
            ColorHex = "#0F766E",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "scheduler",
            Title = "Scheduler",
            Subtitle = "Plan your week with a clear timetable you can actually follow.",
            IconGlyph = "\uE787",
            ColorHex = "#0D9488",
            Locked = false,
        },
        new Models.HomeAppItem
        {
            Id = "workshop",
            Title = "Workshop",
            Subtitle = "Hands-on skill workshops (locked until release).",
            IconGlyph = "\uEA3A",
            ColorHex = "#C2410C",
            Locked = true,
        },
    };

    /// <summary>Maps client module id to API <c>tool</c> string.</summary>
    public static readonly Dictionary<string, string> ToolApiNames = new()
    {
        ["study_master"] = "StudyMaster",
        ["learn_lang"] = "LearnLang",
        ["debate_master"] = "Debate Master",
        ["test"] = "Test",
        ["write_check"] = "WriteCheck",
        ["recall_guru"] = "Recall Guru",
        ["be_my"] = "Be My",
        ["confidence_booster"] = "Confidence Booster",
        ["personality_development"] = "Personality Development",
        ["depression_control_buddy"] = "Mental Wellness",
        ["goal_achiever"] = "Goal Achiever",
        ["researcher"] = "Researcher",
        ["supervisor"] = "Supervisor",
        ["habit_craft"] = "Habit Craft",
        ["scheduler"] = "Scheduler",
        ["logic_booster"] = "Logic Booster",
        ["teachers"] = "Teachers",
        ["career_launch"] = "Career Launch Interview",
        ["bellalio_coder"] = "BellaLio Coder",
        ["stagepro"] = "StagePro",
        ["codehub_projects"] = "Codehub Projects + Mentorship",
        ["codehub_learning"] = "Codehub Learning",
        ["workshop"] = "Workshop",
    };

    /// <summary>
    /// There are eight question-paper formats. Each Id is a short lowercase token, while Name and
    /// Description are prose. The mixed entry's description combines the mcq, short and long kinds,
    /// but the list does not link entries to one another.
    /// </summary>
    public static readonly IReadOnlyList<Models.TestFormatItem> TestFormats = new[]
    {
        new Models.TestFormatItem
        {
            // The Ids are unique across the list: mcq, short, long, mixed, tf, fill, match and
            // case. No entry is marked as a default; each item carries only an id, a name and a
            // description.
            Id = "mcq",
            Name = "MCQ-Based (Multiple Choice Questions)",
            Description = "Questions with 4-5 options. Only one correct answer.",
        },
        new Models.TestFormatItem
        {
            Id = "short",
            Name = "Short Answer Type",
            Description = "Brief written answers for key concepts.",
        },
        new Models.TestFormatItem
        {
            Id = "long",
            Name = "Long Answer Type",
            Description = "Detailed answers with explanations.",
        },
        new Models.TestFormatItem
        {
            Id = "mixed",
            Name = "Mixed Question Paper",
            Description = "Combination of MCQ, short, and long questions.",
        },
        new Models.TestFormatItem
        {
            Id = "tf",
            Name = "True/False",
            Description = "Statements to mark true or false.",
        },
        new Models.TestFormatItem
        {
            Id = "fill",
            Name = "Fill in the Blanks",
            Description = "Complete sentences with missing words.",
        },
        new Models.TestFormatItem
        {
            Id = "match",
            Name = "Matching Type",
            Description = "Match items from two columns.",
        },
        new Models.TestFormatItem
        {
            Id = "case",
            Name = "Case Study-Based",
            Description = "Read a case and answer related questions.",
        },
    };

    /// <summary>
    /// AI choices for Talk mode.
    /// </summary>
    public static readonly IReadOnlyList<Models.ModelOption> AllModels = new[]
    {
        new Models.ModelOption
        {
            // These Ids are display-style strings with spaces, unlike the snake_case HomeApps ids.
            // The first two entries share Title and UnityMode and differ only in Id, Subtitle and
            // ImagePath. The third leaves UnityMode null. ImagePath values are relative asset
            // paths, not ms-appx URIs like the logo constant.
            Id = "Visioniix AI",
            Title = "Talk with AI",
            Subtitle = "Landscape mode · Accept any type of input",
            ImagePath = "Assets/Images/talk_mode_landscape.png",
            UnityMode = "actraa",
        },
        new Models.ModelOption
        {
            Id = "Actraa AI",
            Title = "Talk with AI",
            Subtitle = "Voice + avatar · Talk with AI",
            ImagePath = "Assets/Images/talk_mode_portrait.png",
            UnityMode = "actraa",
        },
        new Models.ModelOption
        {
            Id = "Texiq AI",
            Title = "Chat with AI",
            Subtitle = "Text-based AI · Accept any type of input",
            ImagePath = "Assets/Images/talk_mode_chat_with_ai.png",
            // Plain chat — no Unity Talk UI.
            UnityMode = null,
        },
    };
}
