/*
 * Holds the static catalog of tool flows, keyed by tool id, and three lookups over it. Each
 * ToolFlowConfig pairs an id with an ApiName, a display name, an icon glyph, an accent color, the
 * ordered wizard steps and a ModelFilterKind. Some configs also set a topic label, placeholder
 * text or a watermark. Get resolves a config by id, and ModelsFor turns a config's ModelFilter
 * into model options taken from AppConstants.AllModels. TopicDetails returns feature and use-case
 * text picked by matching words in a tool name. Nothing in the file changes the catalog after the
 * dictionary is built.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

/// <summary>
/// Every member is static, and the Configs table is the only state.
/// </summary>
public static class ToolFlows
{
    /// <summary>
    /// Each key repeats its entry's Id, so Get(config.Id) returns that same config, and the two
    /// must be kept in step when a tool is added. The dictionary uses the default string comparer,
    /// which is ordinal and case-sensitive. Marking it readonly only fixes the reference, so
    /// entries can still be added or replaced at runtime. ApiName does not follow the Id form; for
    /// example, "debate_master" has "Debate Master". Two entries, syllabus_path and logic_booster,
    /// have empty Steps. Several configs share a glyph or a color, so neither one identifies a
    /// tool.
    /// </summary>
    public static readonly Dictionary<string, ToolFlowConfig> Configs = new()
    {
        ["study_master"] = new()
        {
            Id = "study_master", ApiName = "StudyMaster", DisplayName = "Courses",
            IconGlyph = "\uE82D",
            ColorHex = "#059669",
            Steps = [ToolFlowStepKind.TopicStudy, ToolFlowStepKind.Syllabus, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.TrioTalkVisionAssist
        },
        ["learn_lang"] = new()
        {
            Id = "learn_lang", ApiName = "LearnLang", DisplayName = "Language Courses",
            IconGlyph = "\uE774",
            ColorHex = "#0D9488",
            Steps = [ToolFlowStepKind.TopicLang, ToolFlowStepKind.SyllabusLang, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.TrioTalkVisionAssist
        },
        ["syllabus_path"] = new()
        {
            Id = "syllabus_path", ApiName = "SyllabusPath", DisplayName = "MyBook",
            IconGlyph = "\uE736",
            ColorHex = "#0284C7",
            Steps = [],
            ModelFilter = ModelFilterKind.TrioTalkVisionAssist
        },
        ["debate_master"] = new()
        {
            Id = "debate_master", ApiName = "Debate Master", DisplayName = "Debate Master",
            IconGlyph = "\uE7C1",
            ColorHex = "#DC2626",
            Steps = [ToolFlowStepKind.Debate, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.VisionOnly,
            Watermark = "Motion • Rebuttal • Evidence",
        },
        ["test"] = new()
        {
            Id = "test", ApiName = "Test", DisplayName = "Exam Studio",
            IconGlyph = "\uE70F",
            ColorHex = "#2563EB",
            Steps = [ToolFlowStepKind.TestSetup],
            ModelFilter = ModelFilterKind.None
        },
        ["write_check"] = new()
        {
            Id = "write_check", ApiName = "WriteCheck", DisplayName = "Write&Check",
            IconGlyph = "\uE70F",
            ColorHex = "#0284C7",
            Steps = [ToolFlowStepKind.WriteTask, ToolFlowStepKind.WriteNotes],
            ModelFilter = ModelFilterKind.None
        },
        ["recall_guru"] = new()
        {
            Id = "recall_guru", ApiName = "Recall Guru", DisplayName = "Recall Guru",
            IconGlyph = "\uE82F",
            ColorHex = "#D97706",
            Steps = [ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.None
        },
        ["be_my"] = new()
        {
            Id = "be_my", ApiName = "Be My", DisplayName = "Be My",
            IconGlyph = "\uE77B",
            ColorHex = "#0F766E",
            Steps = [ToolFlowStepKind.BeMyPresets, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.VisionOnly,
            TopicLabel = "Be my...",
            TopicPlaceholder = "e.g. Doctor, Grandma, Friend, Spiderman"
        },
        ["confidence_booster"] = new()
        {
            Id = "confidence_booster", ApiName = "Confidence Booster", DisplayName = "Confidence Booster",
            IconGlyph = "\uEB0F",
            ColorHex = "#16A34A",
            Steps = [ToolFlowStepKind.Topic, ToolFlowStepKind.ConfidenceAssess, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.VisionOnly,
            TopicLabel = "What do you want to build confidence in?",
            TopicPlaceholder = "e.g. job interview, exam, presentation",
            Watermark = "Rise • Believe • Act",
        },
        ["personality_development"] = new()
        {
            Id = "personality_development", ApiName = "Personality Development", DisplayName = "Personality Development",
            IconGlyph = "\uE77B",
            ColorHex = "#7C3AED",
            Steps = [ToolFlowStepKind.PersonalityFocus, ToolFlowStepKind.PersonalityAssess, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.VisionOnly,
            Watermark = "Coach • Reflect • Grow",
        },
        ["depression_control_buddy"] = new()
        {
            Id = "depression_control_buddy", ApiName = "Mental Wellness", DisplayName = "Mental Wellness",
            IconGlyph = "\uEB51",
            ColorHex = "#DB2777",
            Steps = [ToolFlowStepKind.WellnessMood, ToolFlowStepKind.WellnessExercises, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.VisionOnly,
            Watermark = "Calm • Hope • Breathe",
        },
        ["goal_achiever"] = new()
        {
            Id = "goal_achiever",
            ApiName = "Goal Achiever",
            DisplayName = "Goal Achiever",
            IconGlyph = "\uE734",
            ColorHex = "#059669",
            Steps = [ToolFlowStepKind.GoalInput, ToolFlowStepKind.GoalPlan, ToolFlowStepKind.GoalQuestions],
            ModelFilter = ModelFilterKind.None
        },
        ["logic_booster"] = new()
        {
            Id = "logic_booster",
            ApiName = "Logic Booster",
            DisplayName = "Logic Booster",
            IconGlyph = "\uE82F",
            ColorHex = "#CA8A04",
            Steps = [],
            ModelFilter = ModelFilterKind.None
        },
        ["researcher"] = new()
        {
            Id = "researcher", ApiName = "Researcher", DisplayName = "Researcher",
            IconGlyph = "\uE721",
            ColorHex = "#EA580C",
            Steps = [ToolFlowStepKind.ResearchSetup, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.None,
            TopicLabel = "What do you want to research?",
            TopicPlaceholder =
                "How has transformer architecture evolved for NLP tasks since BERT?",
            Watermark = "Question • Focus • Depth"
        },
        ["supervisor"] = new()
        {
            Id = "supervisor",
            ApiName = "Supervisor",
            DisplayName = "Supervisor",
            IconGlyph = "\uE7C3",
            ColorHex = "#6366F1",
            Steps = [ToolFlowStepKind.SupervisorWork, ToolFlowStepKind.SupervisorRubric, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.All,
            TopicLabel = "What task are you going to do?",
            TopicPlaceholder = "e.g. homework, essay, project report"
        },
        ["habit_craft"] = new()
        {
            Id = "habit_craft",
            ApiName = "Habit Craft",
            DisplayName = "Habit Craft",
            IconGlyph = "\uE823",
            ColorHex = "#0F766E",
            Steps = [ToolFlowStepKind.Topic, ToolFlowStepKind.HabitWizard, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.None,
            TopicLabel = "What habits or routines do you want to build?",
            TopicPlaceholder = "e.g. morning routine, exercise, sleep schedule"
        },
        ["scheduler"] = new()
        {
            Id = "scheduler",
            ApiName = "Scheduler",
            DisplayName = "Scheduler",
            IconGlyph = "\uE787",
            ColorHex = "#0D9488",
            Steps = [ToolFlowStepKind.Topic, ToolFlowStepKind.SchedulerWizard, ToolFlowStepKind.Model],
            ModelFilter = ModelFilterKind.None,
            TopicLabel = "What do you want to schedule?",
            TopicPlaceholder = "e.g. work day, study week, fitness routine"
        },
        ["stagepro"] = new()
        {
            Id = "stagepro",
            ApiName = "StagePro",
            DisplayName = "StagePro",
            IconGlyph = "\uE720",
            ColorHex = "#DB2777",
            Steps = [ToolFlowStepKind.StageProSetup],
            ModelFilter = ModelFilterKind.TalkWithAiOnly,
            Watermark = "Setup • Avatar • Practice"
        },
    };

    /// <summary>
    /// Returns null rather than throwing for an unknown id. The match is exact, so "Test" finds
    /// nothing while "test" returns the Exam Studio config. A null toolId makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static ToolFlowConfig? Get(string toolId) =>
        Configs.TryGetValue(toolId, out var c) ? c : null;

    /// <summary>
    /// Each call filters AppConstants.AllModels by Id into a new list, so results keep AllModels'
    /// order. An id that AllModels lacks simply shrinks the result. VisionOnly,
    /// TrioTalkVisionAssist and TalkWithAiOnly each keep up to two ids, and None keeps one. Any
    /// other value, including the All used by the supervisor config, falls to the default arm and
    /// returns every model. For example, the test config's None yields a one-entry list, or an
    /// empty list if that id is absent.
    /// </summary>
    public static IReadOnlyList<ModelOption> ModelsFor(ModelFilterKind filter) => filter switch
    {
        ModelFilterKind.VisionOnly => AppConstants.AllModels.Where(m => m.Id is "Actraa AI" or "Texiq AI").ToList(),
        ModelFilterKind.TrioTalkVisionAssist => AppConstants.AllModels
            .Where(m => m.Id is "Visioniix AI" or "Texiq AI").ToList(),
        ModelFilterKind.TalkWithAiOnly => AppConstants.AllModels
            .Where(m => m.Id is "Visioniix AI" or "Actraa AI").ToList(),
        ModelFilterKind.None => AppConstants.AllModels.Where(m => m.Id == "Texiq AI").ToList(),
        _ => AppConstants.AllModels.ToList(),
    };

    /// <summary>
    /// The checks run in a fixed order and the first substring hit wins. Every branch returns
    /// exactly four features and four use cases. Names that match no check, such as "Exam Studio",
    /// get the generic pair at the end.
    /// </summary>
    public static (string[] Features, string[] UseCases) TopicDetails(string toolName)
    {
        // Normalizing here makes "  Debate Master " and "debate master" take the same branch. A
        // null name throws NullReferenceException on Trim.
        var t = toolName.Trim().ToLowerInvariant();
        // Contains also matches inside longer words, so "Researcher" lands here.
        if (t.Contains("research"))
        {
            return (
                ["Generates focused research insights", "Summarizes key points quickly", "Highlights trustworthy angles to explore", "Turns raw information into clear notes"],
                ["Project background study", "Topic deep-dive notes", "Presentation evidence collection", "Fast market and trend snapshots"]);
        }

        // Matches "Supervisor" and the id "supervisor" alike.
        if (t.Contains("supervisor"))
        {
            return (
                ["Reviews your task strategy", "Gives practical improvement guidance", "Finds gaps before final submission", "Suggests structured next actions"],
                ["Homework quality check", "Project execution planning", "Assignment rubric alignment", "Task prioritization for deadlines"]);
        }

        // This check needs the space. "HabitCraft" and "habit_craft" match no later check either,
        // so they fall through to the generic text.
        if (t.Contains("habit craft"))
        {
            return (
                ["Designs routines and habit systems", "Suggests realistic consistency steps", "Breaks goals into tiny daily actions", "Tracks streak-friendly habit structures"],
                ["Morning/evening routine", "Fitness discipline setup", "Study consistency improvement", "Digital detox daily schedule"]);
        }

        // Matches both the display name "Scheduler" and the id "scheduler".
        if (t.Contains("scheduler"))
        {
            return (
                ["Organizes time blocks smartly", "Balances tasks with priorities", "Prevents overload with realistic planning", "Improves focus with structured time slots"],
                ["Weekly study planning", "Work-life schedule setup", "Deadline-based daily timetable", "Pomodoro-focused work sessions"]);
        }

        // This is tested before "confidence" and "personality". A name containing "be my" and
        // either of those words gets the role-play text.
        if (t.Contains("be my"))
        {
            return (
                ["Role-play based AI responses", "Keeps conversation in chosen persona", "Adapts tone for realistic practice", "Improves confidence through simulation"],
                ["Interview simulation", "Practice difficult conversations", "Client call rehearsal", "Public speaking interaction prep"]);
        }

        // Matches "Confidence Booster", and the id "confidence_booster" matches too because the
        // searched word has no space.
        if (t.Contains("confidence"))
        {
            return (
                ["Builds confidence through coaching", "Provides actionable mindset tips", "Transforms negative self-talk patterns", "Encourages progress with clear milestones"],
                ["Public speaking prep", "Interview confidence practice", "Self-introduction improvement", "Social interaction confidence drills"]);
        }

        // Matches both "Personality Development" and the id "personality_development".
        if (t.Contains("personality"))
        {
            return (
                ["Coaching-style BellaLio conversations", "Listen, reflect, and guide growth", "Short insights through dialogue", "Builds soft skills with a mentor tone"],
                ["Communication coaching talk", "Confidence coaching check-ins", "EQ and leadership coaching", "Progress review conversations"]);
        }

        // Matches "Debate Master" and "debate_master".
        if (t.Contains("debate"))
        {
            return (
                ["Strengthens arguments and logic", "Trains rebuttal thinking", "Builds structured claim-evidence flow", "Improves clarity in counter-arguments"],
                ["Debate competition prep", "Opinion framing practice", "Group discussion readiness", "Policy argument drafting"]);
        }

        // This is reached by names such as "Mental Wellness" or "Goal Achiever". An empty or
        // whitespace-only name also ends here, since no Contains check succeeds on it.
        return (
            ["Guided AI workflow for this tool", "Structured output for better results", "Simple prompts with high-quality responses", "Designed for fast and practical execution"],
            ["Faster topic exploration", "Daily learning and productivity", "Quick planning and brainstorming", "Clear action points for tasks"]);
    }
}
