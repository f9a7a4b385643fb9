/*
 * Lists the 25 kinds of step a tool flow can hold; because the values are implicit, inserting or
 * reordering members shifts their integers.
 */
namespace BellaLio.App.Models;

public enum ToolFlowStepKind
{
    Topic,
    TopicStudy,
    TopicLang,
    Debate,
    Syllabus,
    SyllabusLang,
    Model,
    WriteTask,
    WriteNotes,
    TestSetup,
    GoalInput,
    GoalPlan,
    GoalQuestions,
    BeMyPresets,
    WellnessMood,
    WellnessExercises,
    ConfidenceAssess,
    PersonalityFocus,
    PersonalityAssess,
    ResearchSetup,
    SupervisorWork,
    SupervisorRubric,
    HabitWizard,
    SchedulerWizard,
    StageProSetup
}
