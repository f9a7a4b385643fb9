// Namespaces that files import with `using` (Helpers/MarkdownRenderer, Controls/StudyUnitySessionHost,
// Views/StudyMasterHomePage) but from which the app uses no type.
namespace BellaLio.App.ViewModels { }
namespace BellaLio.App.Styles { }
namespace BellaLio.App.Views.Tools { }
