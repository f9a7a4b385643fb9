/*
 * Holds the app's display text as constants, read-only arrays and small formatting methods,
 * grouped into nested static classes by screen or feature. Callers reach text as
 * CopyStrings.Group.Member. The const strings are inlined into the code that uses them at compile
 * time, while the static readonly arrays are set once when their class's static fields initialize.
 * The two language-list properties forward to AppSupportedLanguages on every read. The formatting
 * methods only interpolate their arguments into fixed text.
 */
using System.Collections.Generic;
using BellaLio.App.Helpers;

namespace BellaLio.App.Copy;

/// <summary>Centralized UI copy.</summary>
public static class CopyStrings
{
    /// <summary>
    /// Being const, the value is copied into each use at compile time; other strings in this class
    /// spell the name out in full rather than referring to this constant, so renaming means editing
    /// those literals too.
    /// </summary>
    public const string AppName = "BellaLio";

    /// <summary>
    /// Both properties return the same expression, AppSupportedLanguages.BridgeLanguageNames,
    /// re-read on every access rather than cached here, so callers of either one get identical
    /// entries.
    /// </summary>
    public static IReadOnlyList<string> StudyLanguages => AppSupportedLanguages.BridgeLanguageNames;
    public static IReadOnlyList<string> WorldLanguages => AppSupportedLanguages.BridgeLanguageNames;

    /// <summary>
    /// Labels for navigation entries and sidebar actions, the empty-list message and a welcome-line
    /// builder.
    /// </summary>
    public static class Drawer
    {
        public const string NewChat = "New Chat";
        public const string Home = "Home";
        public const string SearchPlaceholder = "Search chats";
        public const string DeleteChat = "Delete chat";
        public const string HideSidebar = "Hide sidebar";
        public const string ShowSidebar = "Show sidebar";
        public const string NoChats = "No chats yet. Start a new conversation.";
        public const string Landscape = "Landscape";
        public const string Portrait = "Potrait";
        public const string TalkWithAi = "Talk with AI";
        public const string ChatWithAi = "Chat with AI";
        public const string Settings = "Settings";
        public const string Account = "Account";
        public const string VisitWebsite = "Visit website";
        public const string PrivacyPolicy = "Privacy policy";
        public const string TermsOfService = "Terms of Service";
        public const string ContactUs = "Contact us";
        public const string ReportBug = "Report a bug";
        public const string HelpCenter = "Help center";
        public const string About = "About";
        public const string Pricing = "Pricing";
        public const string AddOns = "Add-ons";
        public const string Connect = "Connect";
        public const string Feedback = "Feedback";
        /// <summary>
        /// Same text as Home.LockedToast, but the two are separate constants, so editing one leaves
        /// the other unchanged.
        /// </summary>
        public const string LockedToast = "This App is not under free tier, upgrade to paid ..";
        public const string Notifications = "Notifications";
        public const string ComingSoon = "Coming soon";
        public const string LogOut = "Log out";
        public const string Close = "Close";
        /// <summary>
        /// The argument follows "Welcome back " and is followed by "!"; a null argument
        /// interpolates as empty, giving "Welcome back !".
        /// </summary>
        public static string WelcomeBack(string email) => $"Welcome back {email}!";
    }

    /// <summary>
    /// Text for the chat screen: title, input hints, status, empty-state copy, a greeting and
    /// starter prompts.
    /// </summary>
    public static class Chat
    {
        public const string DefaultTitle = "Chat with AI";
        public const string Voice = "Voice";
        public const string Placeholder = "Type a message…";
        public const string Send = "Send";
        /// <summary>
        /// Same text as Talk.Thinking, held as a separate constant.
        /// </summary>
        public const string Thinking = "Thinking…";
        public const string Empty = "Ask anything — powered by BellaLio AI.";
        public const string EmptyTitle = "What can I help you with?";
        public const string EmptySubtitle = "Type a message or tap a suggestion to get started.";

        /// <summary>
        /// Concatenating constant literals keeps this a compile-time const; the three lines are
        /// joined by '\n' with no trailing newline.
        /// </summary>
        public const string FixedNewChatGreeting =
            "Hi there ✨\n" +
            "I'm here and ready to help.\n" +
            "What would you like to explore today?";

        /// <summary>
        /// Held as an array because arrays cannot be const; the field is assigned once when Chat's
        /// static fields initialize, and its four entries keep the order shown.
        /// </summary>
        public static readonly string[] Suggestions =
        {
            "Explain photosynthesis in simple terms",
            "Help me plan a weekly study schedule",
            "Draft a professional email to my teacher",
            "Summarize the causes of World War I",
        };
    }

    /// <summary>
    /// Shared labels for the step where a tool is started, with two builders that insert the tool
    /// name.
    /// </summary>
    public static class Tool
    {
        public const string Next = "Next";
        public const string Information = "Information";
        public const string UseCases = "Use Cases";
        public const string LandscapeMode = "Landscape mode";
        public const string PortraitMode = "Potrait mode";
        public const string ChatWithAi = "Chat with AI";
        public const string GeneratingSyllabus = "Generating syllabus…";
        public const string StartLearning = "Start Learning";
        /// <summary>
        /// Example: ChooseMode("Debate Master") gives "Choose a mode for Debate Master".
        /// </summary>
        public static string ChooseMode(string tool) => $"Choose a mode for {tool}";
        /// <summary>
        /// Ends with the single ellipsis character '…', not three periods, e.g. Starting("Exam
        /// Studio") gives "Starting Exam Studio…".
        /// </summary>
        public static string Starting(string tool) => $"Starting {tool}…";
    }

    /// <summary>
    /// Text for the course builder: setup prompts, bridge-language labels, syllabus labels and the
    /// Information/UseCases bullet lists.
    /// </summary>
    public static class StudyMaster
    {
        public const string Title = "Courses";
        public const string Tagline = "Create New Course — AI-Powered Syllabus & Learning Roadmap";
        public const string TipTitle = "Tip";
        public const string TipBody = "Stay consistent! Regular study and practice are the keys to mastering any subject.";
        public const string SearchPlaceholder = "Search courses…";
        public const string WhatToStudy = "What do you want to study?";
        public const string Language = "In which language?";
        public const string BridgeLanguage = "Bridge language";
        public const string BridgeBadge = "Bridge";
        public const string BridgeHint = "Lessons and explanations use this language.";
        public const string GenerateSyllabus = "Generate Syllabus";
        public const string SuggestedTopics = "Click a topic to select";
        public const string ReviseWeakTopics = "Revise weak topics in Courses";
        public const string ReviseThisTopic = "Revise this topic in Courses";
        public const string ContinueCourse = "Continue";
        public const string SyllabusTitle = "Syllabus";

        /// <summary>
        /// Example: TopicLine("Algebra", "Hindi") gives "Topic: Algebra (Hindi)"; MyBook.TopicLine
        /// builds the same format separately.
        /// </summary>
        public static string TopicLine(string topic, string language) => $"Topic: {topic} ({language})";

        /// <summary>
        /// Reads CourseTopicSuggestions.All once, when StudyMaster's static fields initialize, so
        /// this field keeps that array even if All later yields a different one.
        /// </summary>
        public static readonly string[] TopicSuggestions = CourseTopicSuggestions.All;

        /// <summary>
        /// Each of StudyMaster, LearnLang, WriteCheck and Teachers has an Information and a
        /// UseCases array with the same names; Teachers holds four lines in each, the other three
        /// hold three.
        /// </summary>
        public static readonly string[] Information =
        {
            "Creates chapter and sub-point wise syllabus",
            "Explains each point in easy language",
            "Adds doubt solving with follow-up chat",
        };

        public static readonly string[] UseCases =
        {
            "Board/competitive exam chapter planning",
            "Daily topic-by-topic revision sessions",
            "Self-paced subject mastery with tests",
        };
    }

    /// <summary>
    /// Text for the language-learning flow: setup steps, level choices, featured target languages
    /// and plan labels.
    /// </summary>
    public static class LearnLang
    {
        public const string Title = "Language Courses";
        public const string StudioTitle = "Language Studio";
        public const string Tagline = "Language Studio — AI-Powered Multilingual Learning Roadmap";
        public const string SetupTitle = "Your AI Learning Plan Setup";
        public const string WhichLanguage = "Choose Language to Learn";
        public const string Proficiency = "Proficiency Level Selector";
        public const string BridgeLanguage = "Select bridge language";
        public const string BridgeBadge = "Bridge";
        public const string GeneratePlan = "Generate Learning Roadmap";
        public const string ActiveCourses = "Active Language Courses";
        public const string ResumeLesson = "Resume Lesson";
        public const string PlanTitle = "Learning Plan";

        /// <summary>
        /// Example: PlanLine("Spanish", "English") gives "Language: Spanish • Bridge: English"; the
        /// separator is a bullet character with a space on each side.
        /// </summary>
        public static string PlanLine(string target, string bridge) =>
            $"Language: {target} • Bridge: {bridge}";
        /// <summary>
        /// Six target-language names, kept in the order shown.
        /// </summary>
        public static readonly string[] FeaturedLanguages = { "Spanish", "French", "German", "Japanese", "Mandarin", "Italian" };
        /// <summary>
        /// Five levels ordered from A1 up to C1, each pairing a plain word with its CEFR code, so
        /// position in the array follows ascending level.
        /// </summary>
        public static readonly string[] ProficiencyLevels =
            { "Beginner A1", "Elementary A2", "Intermediate B1", "Advanced B2", "Fluent C1" };
        public static readonly string[] Information =
        {
            "Creates a language learning roadmap",
            "Uses bridge language for easier understanding",
            "Covers explanation, doubt, summary, and test per point",
        };
        public static readonly string[] UseCases =
        {
            "School or college language courses",
            "Self-study with structured daily lessons",
            "Exam-oriented language preparation",
        };
    }

    /// <summary>
    /// Text for the board-textbook flow: bridge-language hints, school and university section
    /// titles, and the institution pitch.
    /// </summary>
    public static class MyBook
    {
        public const string Title = "MyBook";
        public const string Tagline = "Board textbooks — class, board, and subject";
        public const string BridgeLanguage = "Bridge language";
        public const string BridgeHint = "Lessons and explanations use this language. For language subjects, the subject language stays the focus.";
        public const string SyllabusTitle = "Syllabus";
        public const string SchoolSectionTitle = "School syllabus (Class 1–12)";
        public const string UniversitySectionTitle = "University & College";
        public const string UniversitySectionSubtitle = "Custom tracks for your institution — available on request";
        public const string LockedTileHint = "Available for your institution";
        public const string UniversityPitchTitle = "Institution onboarding";

        /// <summary>
        /// Two paragraphs separated by "\n\n", joined at compile time into one const.
        /// </summary>
        public const string UniversityPitchBody =
            "BellaLio can onboard your college syllabus — semester plans, unit notes, and practice tests tailored to your institution.\n\n" +
            "Contact your admin or BellaLio pilot team to enable MyBook for your degree program.";

        public const string UniversityPitchPrimary = "Got it";
        public const string DashboardUniversityNote = "University tracks — coming with institution onboarding. School Class 1–12 progress appears above.";

        /// <summary>
        /// Same "Topic: x (y)" format as StudyMaster.TopicLine, kept as its own method.
        /// </summary>
        public static string TopicLine(string topic, string language) => $"Topic: {topic} ({language})";

        /// <summary>
        /// Example: TopicLineWithBridge("Poems", "Marathi", "English") gives "Topic: Poems •
        /// Output: Marathi • Bridge: English".
        /// </summary>
        public static string TopicLineWithBridge(string topic, string output, string bridge) =>
            $"Topic: {topic} • Output: {output} • Bridge: {bridge}";
    }

    /// <summary>
    /// Text for the debate setup: topic and side prompts, the side labels, the round counter and a
    /// three-step guide.
    /// </summary>
    public static class Debate
    {
        public const string Title = "Debate Master";
        public const string Tagline = "Create and run structured debates with AI.";
        public const string SetupTitle = "Set Up Your Debate";
        public const string SetupSubtitle = "Enter your topic and choose your position to get started.";
        public const string TopicLabel = "Topic *";
        public const string Placeholder = "Enter your debate topic...";
        public const string ChooseSide = "Your Position *";
        public const string For = "For";
        public const string Against = "Against";
        public const string Continue = "Continue";
        public const string EndDebate = "End debate";
        /// <summary>
        /// Unlike the interpolating helpers, this is a composite format string:
        /// string.Format(RoundOf, 2, 5) gives "Round 2 of 5", with {0} the current round and {1}
        /// the total.
        /// </summary>
        public const string RoundOf = "Round {0} of {1}";
        public static readonly string[] HowToUse =
        {
            "Enter a debate topic you want to explore.",
            "Choose whether you want to debate For or Against the topic.",
            "Click Continue to configure the debate and start.",
        };
    }

    /// <summary>
    /// Text for the writing-review flow: prompts, draft input hints, review labels and feedback
    /// headings.
    /// </summary>
    public static class WriteCheck
    {
        public const string Title = "Write&Check";
        public const string Prompt = "What do you want to write today?";
        public const string Tagline = "Paste a draft. Get clear, structured feedback — score, strengths, and fixes.";
        public const string Placeholder = "e.g. compare two poems, write an essay, lesson plan";
        public const string DraftLabel = "Your draft";
        public const string DraftPlaceholder = "Write or paste your draft here…";
        public const string DraftHint = "Tip: paste the full draft you want reviewed. Longer drafts get more useful feedback.";
        public const string ReviewCta = "Review my writing";
        public const string TaskType = "Task type";
        public const string CitationStyle = "Citation style";
        public const string StructuredReview = "Structured review";
        public const string RecentTasks = "Recent tasks";
        public const string WritingStudio = "Writing studio";
        /// <summary>
        /// Holds only the noun, with no count; the number is supplied wherever this is shown.
        /// </summary>
        public const string WordCount = "words";
        public const string FeedbackTitle = "Writing feedback";
        public const string OverallScore = "Overall score";
        public static readonly string[] Information =
        {
            "Checks writing clarity and structure",
            "Gives practical corrections and suggestions",
            "Supports essays, reports, and creative writing",
        };
        public static readonly string[] UseCases =
        {
            "Improve school/college assignments",
            "Refine grammar and tone",
            "Get actionable writing improvement tips",
        };
    }

    /// <summary>
    /// Text for the goal planner: goal input, follow-up question buttons, save and progress labels,
    /// and plan regeneration.
    /// </summary>
    public static class GoalAchiever
    {
        public const string Title = "Goal Achiever";
        public const string Tagline = "Turn your goals into a step-by-step roadmap.";
        public const string WhatsYourGoal = "What's your Goal?";
        public const string Placeholder = "e.g. Crack UPSC in 1 year";
        public const string SetGoalProceed = "Set Goal and Proceed";
        public const string PlanTitle = "Goal Plan";
        public const string Next = "Next";
        public const string QuestionsIntro = "Answer these plan-based questions to refine your roadmap.";
        public const string Yes = "Yes";
        public const string No = "No";
        public const string Submit = "Submit";
        public const string SavePlan = "Save plan";
        public const string SavedPlans = "Saved Plans";
        public const string PlanSaved = "Plan saved on this device.";
        public const string OpenSaved = "Open";
        public const string StepsDone = "steps done";
        public const string ProgressChecklist = "Progress Checklist";
        public const string Regenerate = "Regenerate";
        public const string RegenerateTitle = "Refine your plan";
        public const string RegeneratePlaceholder = "e.g. Make it more realistic for working professionals";

        /// <summary>
        /// Example: GoalLabel("Run a marathon") gives "Goal: Run a marathon".
        /// </summary>
        public static string GoalLabel(string goal) => $"Goal: {goal}";
    }

    /// <summary>
    /// Text for the research flow: question input, field input, three depth options, follow-up
    /// chips, bridge-language labels and topic chips.
    /// </summary>
    public static class Researcher
    {
        public const string Label = "What do you want to research?";
        public const string Placeholder = "How has transformer architecture evolved for NLP tasks since BERT?";
        public const string SetupTitle = "Start Your Research";
        public const string PageTitle = "Research Studio — AI-Powered Deep Synthesis & Literature Review";
        public const string Tagline = "Ask a sharp question. Get structured notes, sources to check, and angles to dig into.";
        public const string Watermark = "Question • Focus • Depth";
        public const string ResearchQuestion = "Ask your research question...";
        public const string ResearchQuestionHint = "Be specific — a clear question gets a clearer brief.";
        public const string Field = "Field / domain";
        public const string FieldPlaceholder = "e.g. AI, climate policy, market analysis";
        public const string Depth = "Research depth";
        /// <summary>
        /// Each depth option is a triple of name, hint and time text sharing a prefix:
        /// DepthSurvey*, DepthLit* and DepthDeep*; the badge constants below cover only the survey
        /// and deep options.
        /// </summary>
        public const string DepthSurvey = "Quick Brief";
        public const string DepthSurveyHint = "Rapid overview, key findings, and summary.";
        public const string DepthSurveyTime = "~5–10 mins";
        public const string DepthLit = "Literature Survey";
        public const string DepthLitHint = "Comprehensive review, main trends, and research gaps.";
        public const string DepthLitTime = "~30–60 mins";
        public const string DepthDeep = "Deep Synthesis";
        public const string DepthDeepHint = "End-to-end synthesis, critical evaluation, future directions.";
        public const string DepthDeepTime = "~2–4 hours";
        public const string DepthBadgeSurvey = "Survey · wide skim";
        public const string DepthBadgeDeep = "Deep dive";
        public const string DigInto = "Dig into an angle";
        public const string SourcesChip = "Find sources";
        public const string RefineChip = "Refine the brief";
        public const string NextCta = "Launch Deep Research";
        public const string Brief = "Research brief";
        public const string RecentResearches = "Recent Research Briefs";
        public const string RecentSearch = "Search previous syntheses...";
        public const string BridgeLanguage = "Bridge language";
        public const string BridgeBadge = "Bridge";
        public const string BridgeHint = "The brief is written in this language.";

        /// <summary>
        /// Five preset chips, kept in the order shown.
        /// </summary>
        public static readonly string[] TopicChips =
        {
            "Transformer Models",
            "NLP Evolution",
            "Deep Learning",
            "BERT",
            "Self-Attention",
        };
    }

    /// <summary>
    /// Text for the habit builder: goal input, wake and sleep prompts, and the timetable title.
    /// </summary>
    public static class HabitCraft
    {
        public const string Label = "What habits or routines do you want to build?";
        public const string Placeholder = "e.g. morning routine, exercise, sleep schedule";
        public const string WizardTitle = "Daily rhythm";
        public const string WakeTime = "Usual wake time";
        public const string SleepTime = "Usual sleep time";
        public const string Goals = "Top habits to build";
        public const string ViewSchedule = "View habit timetable";

        /// <summary>
        /// Example: ScheduleTitle("Morning routine") gives "Daily schedule · Morning routine", with
        /// a middle dot as separator.
        /// </summary>
        public static string ScheduleTitle(string topic) => $"Daily schedule · {topic}";
    }

    /// <summary>
    /// Text for the weekly planner: input prompts, a warning message and the week title.
    /// </summary>
    public static class Scheduler
    {
        public const string Label = "What do you want to schedule?";
        public const string Placeholder = "e.g. work day, study week, fitness routine";
        public const string WizardTitle = "Build your week";
        public const string Classes = "Classes / work hours";
        public const string StudyHours = "Study blocks label";
        public const string Deadlines = "Deadlines or fixed events";
        /// <summary>
        /// The 14-hour figure exists only in this message; nothing in this class measures hours.
        /// </summary>
        public const string ConflictWarning = "This plan packs more than 14 hours on your busiest day — consider lighter blocks.";
        public const string ViewWeek = "View week grid";

        /// <summary>
        /// Example: WeekTitle("Study week") gives "Week plan · Study week".
        /// </summary>
        public static string WeekTitle(string topic) => $"Week plan · {topic}";
    }

    /// <summary>
    /// Text for the teacher tools: class setup fields, four artifact types each with a title and
    /// description, preview and edit toggles, export messages and the session summary.
    /// </summary>
    public static class Teachers
    {
        public const string Subtitle = "Plan units, lessons, worksheets, and assessments — export PDFs";
        public const string Watermark = "Plan • Teach • Assess";
        public const string Subject = "Subject";
        public const string SubjectPlaceholder = "e.g. Mathematics, Data Structures";
        public const string SubjectSuggestions = "Quick picks";
        public const string ClassYear = "Class / year";
        public const string Board = "Board / institution";
        public const string UnitTopic = "Unit or topic focus (optional)";
        public const string UnitTopicPlaceholder = "e.g. Quadratic equations, Unit 3";
        public const string StartUnitPlan = "Continue — unit plan";
        /// <summary>
        /// The four titles here pair by prefix with the four *Desc constants that follow: UnitPlan,
        /// LessonPlan, Worksheet and TestPaper.
        /// </summary>
        public const string UnitPlanTitle = "Unit plan";
        public const string LessonPlanTitle = "Lesson plan";
        public const string WorksheetTitle = "Worksheet";
        public const string TestPaperTitle = "Test paper";
        public const string UnitPlanDesc = "Create and manage unit plans aligned with your curriculum.";
        public const string LessonPlanDesc = "Design engaging lesson plans for effective teaching.";
        public const string WorksheetDesc = "Create worksheets and activities to reinforce learning.";
        public const string TestPaperDesc = "Build and manage test papers and assessments.";
        public const string ClassSetup = "Class setup";
        public const string GenerateHint = "Generate content, then edit before exporting.";
        public const string ArtifactFlowHint = "Preview is the formatted plan. Tap Edit source only if you want to change the wording.";
        public const string PreviewLabel = "Preview";
        /// <summary>
        /// EditSourceLabel and EditSource hold the same text as separate constants.
        /// </summary>
        public const string EditSourceLabel = "Edit source";
        public const string EditSource = "Edit source";
        public const string ShowPreview = "Done — show preview";
        public const string NothingToExport = "Generate or paste content first.";
        public const string PdfSaved = "PDF saved";
        public const string ExportPdfExcel = "Export PDF & Excel";
        public const string DemoLesson = "Demo lesson";
        public const string DemoNeedsLesson = "Generate a lesson plan first.";
        public const string CompleteTitle = "Session complete";
        /// <summary>
        /// Each "\\" in this regular literal becomes a single backslash, so the shown path reads
        /// Documents\BellaLio\Teachers.
        /// </summary>
        public const string CompleteBody = "Your teaching pack is saved locally. PDF and Excel files are in Documents\\BellaLio\\Teachers.";
        public const string RecentArtifacts = "Recent artifacts";
        public static readonly string[] Information =
        {
            "Faculty-ready unit and lesson plans",
            "Worksheets and mixed test papers",
            "Edit before PDF export",
            "Optional Talk with AI demo lesson",
        };
        public static readonly string[] UseCases =
        {
            "Weekly unit planning",
            "Classroom lesson prep",
            "Worksheet generation",
            "Assessment design",
        };
    }

    /// <summary>
    /// Text for sign-in, sign-up and password reset, including the confirmation messages shown
    /// after those requests.
    /// </summary>
    public static class Auth
    {
        public const string WelcomeBack = "Welcome back";
        public const string CreateAccount = "Create account";
        public const string SignInSubtitle = "Sign in to continue";
        public const string SignUpSubtitle = "Create your BellaLio account. We’ll email a verification link.";
        public const string SignIn = "Sign in";
        public const string SignUp = "Sign up";
        public const string Email = "Email";
        public const string Password = "Password";
        public const string ConfirmPassword = "Confirm password";
        public const string ForgotPassword = "Forgot password?";
        public const string PleaseWait = "Please wait…";
        public const string VerificationSent =
            "Verification email sent. Check your inbox and verify your email before signing in.";
        public const string AccountCreatedVerifyEmail =
            "Account created. Check your email to verify, then sign in.";
        public const string ResetSent =
            "Password reset email sent. Check your inbox and follow the link to set a new password.";
        public const string ResetTitle = "Reset password";
        public const string ResetBody = "Enter your email and we'll send you a link to reset your password.";
        public const string SendResetLink = "Send reset link";
        public const string Cancel = "Cancel";
        public const string ContactSupport = "Contact support";
    }

    /// <summary>
    /// Text for the role-play setup: role prompt, example roles and summary heading.
    /// </summary>
    public static class BeMy
    {
        public const string Label = "Be my...";
        public const string Placeholder = "e.g. Doctor, Grandma, Friend, Spiderman";
        public const string ChooseRole = "Choose a role or type your own";
        public const string CustomRole = "Custom role";
        public const string SessionSummary = "Session summary";
    }

    /// <summary>
    /// Text for the career tools: interview setup, PDF resume template choice, the upload and
    /// review entries, and file-opening actions.
    /// </summary>
    public static class CareerLaunch
    {
        public const string Subtitle = "Your Path to Interview Success";
        public const string Watermark = "Resume • Interview • Feedback";
        public const string InterviewType = "Interview type";
        public const string InterviewTypeHint = "Mock interview style";
        public const string InterviewCta = "Start mock interview (Talk with AI)";
        public const string InterviewSubtitle = "Describe a time you solved a complex technical challenge.";
        public const string PdfCta = "Save PDF resume";
        public const string PdfTemplate = "PDF template";
        public const string PdfTemplateHint = "Classic (ATS-friendly, default), Modern, or Minimal";
        public const string AtsReview = "Review uploaded resume (ATS)";
        /// <summary>
        /// AtsUploadRequired and UploadHint both tell the user the feature is not yet available,
        /// each pointing to the form-based builder instead.
        /// </summary>
        public const string AtsUploadRequired = "Coming soon — use the resume builder for now.";
        public const string AtsExtractEmpty = "Could not read text from that PDF. Try a text-based resume (not a scanned image).";
        public const string LoadSample = "Load sample resume";
        public const string UploadResume = "Upload existing PDF resume";
        public const string UploadHint = "Coming soon — fill in the form and save a PDF for now.";
        public const string ComingSoonLock = "Coming soon";
        public const string OpenPdf = "Open PDF";
        public const string OpenFolder = "Open folder";
    }

    /// <summary>
    /// Text meant to appear across features rather than in a single screen.
    /// </summary>
    public static class Common
    {
        public const string AiDisclaimer = "BellaLio is AI and can make mistakes.";
    }

    /// <summary>
    /// Text for the confidence flow: topic prompt, before and after self-ratings and the ladder
    /// heading.
    /// </summary>
    public static class ConfidenceBooster
    {
        public const string Label = "What do you want to build confidence in?";
        public const string Placeholder = "e.g. job interview, exam, presentation";
        public const string BeforeAssess = "Before we start — rate yourself";
        /// <summary>
        /// The 1–10 ranges here and in CalmLevel are label text only; this class does not enforce
        /// them.
        /// </summary>
        public const string ConfidenceLevel = "Confidence (1–10)";
        public const string CalmLevel = "Calm (1–10)";
        public const string LadderTitle = "Confidence ladder";
        public const string AfterAssess = "Rate yourself again";
    }

    /// <summary>
    /// Text for the home screen; several values (TalkWithAi, ChatWithAi, Landscape, Portrait,
    /// LockedToast) repeat Drawer's text as separate constants.
    /// </summary>
    public static class Home
    {
        public const string Apps = "Apps";
        public const string TalkWithAi = "Talk with AI";
        public const string ChatWithAi = "Chat with AI";
        public const string TalkSubtitle = "Have natural voice conversations and get instant answers.";
        public const string ChatSubtitle = "Chat in text, get help with homework, and explore any topic.";
        public const string StartTalking = "Start Talking";
        public const string StartChatting = "Start Chatting";
        public const string Landscape = "Landscape";
        public const string Portrait = "Potrait";
        public const string LockedToast = "This App is not under free tier, upgrade to paid ..";
    }

    /// <summary>
    /// Labels for the puzzle screen: subtitle, selectors, card title and answer hint.
    /// </summary>
    public static class LogicBooster
    {
        public const string Subtitle = "Daily Cognitive & Reasoning Puzzles";
        public const string Category = "Category";
        public const string Difficulty = "Difficulty";
        public const string PuzzleCard = "Puzzle";
        public const string AnswerPlaceholder = "Your answer";
    }

    /// <summary>
    /// Text for the recall flow: scheduling labels, the due-review list and input placeholders for
    /// each stage.
    /// </summary>
    public static class RecallGuru
    {
        public const string RecallThisCourse = "Schedule recall for this course";
        public const string DueRecallTitle = "Due recall reviews";
        public const string DueRecallSubtitle = "Topics scheduled for spaced review";
        public const string PlaceholderTopic = "What do you want to recall?";
        public const string PlaceholderSource = "Type generate or paste";
        public const string PlaceholderPassage = "Paste the passage to memorize…";
        /// <summary>
        /// Placeholder text for the memorizing stage, which describes input as locked until a timer
        /// ends.
        /// </summary>
        public const string PlaceholderMemorizing = "Memorize the passage — input unlocks when the timer ends";
        public const string PlaceholderRecall = "Write what you remember…";
        public const string ChipGenerate = "Generate text with AI";
        public const string ChipPaste = "Paste my own study text";
    }

    /// <summary>
    /// Text for the settings screen: account state, navigation and speech-input language options.
    /// </summary>
    public static class Settings
    {
        public const string Account = "Account";
        public const string NotSignedIn = "Not signed in";
        public const string SameAccount = "BellaLio Windows — same account as your Android app.";
        public const string Back = "Back";
        public const string SpeechInputLanguage = "Speech input language";
        public const string MicrophoneSettings = "Microphone settings";
        public const string WindowsLanguageSettings = "Windows language settings";
        public const string ChooseSpeechLanguage = "Choose speech input language";
        /// <summary>
        /// A long hint kept as one const by concatenating two adjacent-line literals into a single
        /// sentence pair.
        /// </summary>
        public const string SpeechLanguageHint =
            "Used for mic dictation in chat and Talk with AI. Install the language in Windows if recognition is unavailable.";
    }

    /// <summary>
    /// Text for the assignment review: task prompt, work and rubric inputs and review heading.
    /// </summary>
    public static class Supervisor
    {
        public const string Label = "What task are you going to do?";
        public const string Placeholder = "e.g. homework, essay, project report";
        public const string PasteWork = "Paste your assignment or draft";
        public const string Rubric = "Rubric or criteria (optional)";
        public const string StructuredReview = "Structured review";
    }

    /// <summary>
    /// Text for the voice conversation screen: status lines, usage hints and the speech-language
    /// picker.
    /// </summary>
    public static class Talk
    {
        public const string StartConversation = "Start conversation";
        public const string Listening = "Listening…";
        public const string Thinking = "Thinking…";
        /// <summary>
        /// The status reads "Loading…" even though the member name refers to voice preparation.
        /// </summary>
        public const string PreparingVoice = "Loading…";
        /// <summary>
        /// This and the next two hints each contain a single '\n', splitting them into two lines.
        /// </summary>
        public const string TapMicHint = "Tap the mic to start a new conversation.\nTap the face to pause or resume.";
        public const string WindowsMicHint = "Press Right Ctrl to toggle mic.\nClick the avatar to pause or resume.";
        public const string AssistantSpeakingHint = "Click the avatar to pause or resume.\nClick the mic for a new message.";
        public const string ShowChat = "Show chat";
        public const string SpeechLanguageTitle = "Speech input language";
        public const string SearchLanguages = "Search languages…";
        public const string Done = "Done";
        public const string NoLanguageMatch = "No languages match your search.";
    }

    /// <summary>
    /// Text for the test generator: topic and timing inputs, question count, bridge-language labels
    /// and recent-test labels.
    /// </summary>
    public static class Test
    {
        public const string Title = "Exam Studio";
        public const string ChooseFormat = "Exam Studio — AI-Powered Test Generator";
        public const string Topic = "Topic";
        public const string TopicPlaceholder = "e.g. Photosynthesis, Algebra, World War II";
        public const string ExamTime = "Exam time (minutes)";
        public const string TotalMarks = "Total marks (scoring)";
        public const string QuestionCount = "Number of questions";
        /// <summary>
        /// The scoring rule and the 5–50 range appear only in this hint; no validation happens in
        /// this class.
        /// </summary>
        public const string QuestionCountHint =
            "Each question is worth 1 point — total score equals the number of questions (5–50).";
        public const string Start = "Start Exam";
        public const string BridgeLanguage = "Bridge language";
        public const string BridgeBadge = "Bridge";
        public const string BridgeHint = "Questions and feedback use this language.";
        public const string RecentTests = "Recent Tests";
        public const string NoRecentTests = "No recent tests yet.";
        public const string Configuration = "Configuration";
        public const string QuickPresets = "Quick presets (format & time)";
        public const string ReviseWithRecall = "Practice recall for this topic";
        /// <summary>
        /// The "last 10" count is part of the heading text only.
        /// </summary>
        public const string ScoreTrendTitle = "Score trend (last 10 tests)";
    }

    /// <summary>
    /// Text for the mood check-in: prompt, the 1–5 scale description, exercise heading and trend
    /// title.
    /// </summary>
    public static class Wellness
    {
        public const string MoodCheckIn = "How are you feeling right now?";
        public const string MoodScale = "Rate your mood from 1 (very low) to 5 (great)";
        public const string QuickExercises = "Quick start (optional)";
        public const string MoodTrendTitle = "Mood trend (recent check-ins)";
    }
}
