/*
 * Hosts the app's one navigation Frame in a root Grid, with two full-window overlays above it: one
 * blocks the app when an update is mandatory, the other shows an updating message over everything.
 * Routing follows sign-in state. CompleteStartup and AuthStateChanged both reach
 * ApplyNavigationForAuth, which sends a signed-out user to AuthPage and tears down sessions, or
 * moves a signed-in user to HomePage. The page helpers first call RequireSignedIn, so navigation
 * attempted while signed out becomes that same routing. Once ShowForceUpdate sets the shared
 * force-update fields, auth routing only maintains the overlay, and NavigateTo and OnNavigated
 * return early.
 */
namespace BellaLio.App {
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window {
        /// <summary>
        /// Exposes the frame built in the constructor. The static TryGetActiveStudyUnityHost reads
        /// it through the App's main window instance to inspect the current page.
        /// </summary>
        public global::Microsoft.UI.Xaml.Controls.Frame RootFrame
        {
            get
            {
                return _rootFrame;
            }
        }
        public MainWindow()
        {
            this.InitializeComponent();
            this.Title = global::BellaLio.App.Helpers.AppBranding.WindowTitle;
            global::Microsoft.UI.Windowing.AppWindow appWindow = this.AppWindow;
            // AppWindow.Resize takes a size in pixels, so the window opens at 1280 by 800 pixels.
            appWindow.Resize(new global::Windows.Graphics.SizeInt32(1280, 800));
            global::BellaLio.App.Helpers.AppBranding.ApplyWindowIcon(appWindow);
            // The frame stretches both itself and its content, so pages fill the window beneath
            // the overlays.
            _rootFrame = new global::Microsoft.UI.Xaml.Controls.Frame
            {
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Stretch,
                HorizontalContentAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalContentAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Stretch
            };

            RootFrame.Navigated += OnNavigated;

            // The overlay starts collapsed until ShowForceUpdate makes it visible. Its brush comes
            // from application resources, and the as-cast leaves Background null if that resource
            // is not a Brush.
            _forceUpdateOverlay = new global::Microsoft.UI.Xaml.Controls.Grid
            {
                Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed,
                Background = global::Microsoft.UI.Xaml.Application.Current.Resources["HomeBgTopBrush"] as global::Microsoft.UI.Xaml.Media.Brush,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Stretch
            };
            // Z-index 1000 lifts this overlay above the frame, which keeps the default of zero.
            global::Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(_forceUpdateOverlay, 1000);

            _updatingOverlay = new global::Microsoft.UI.Xaml.Controls.Grid
            {
                Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed,
                Background = global::Microsoft.UI.Xaml.Application.Current.Resources["HomeBgTopBrush"] as global::Microsoft.UI.Xaml.Media.Brush,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Stretch
            };
            // Z-index 2000 keeps the updating message above even an active force-update overlay.
            global::Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(_updatingOverlay, 2000);

            _contentRoot = new global::Microsoft.UI.Xaml.Controls.Grid();
            // Children added later also paint later, so the order frame, force-update overlay,
            // updating overlay matches the z-index ranking.
            _contentRoot.Children.Add(RootFrame);
            _contentRoot.Children.Add(_forceUpdateOverlay);
            _contentRoot.Children.Add(_updatingOverlay);
            // The Loaded handler sets _contentLoaded and applies any force update that arrived
            // before the visual tree existed.
            _contentRoot.Loaded += ContentRoot_Loaded;
            this.Content = _contentRoot;

            // Auth events go through OnAuthStateChanged, which moves the routing onto the UI
            // thread when needed.
            global::BellaLio.App.Services.AppServices.Auth.AuthStateChanged += OnAuthStateChanged;
            global::BellaLio.App.Services.AppServices.Chat.StateChanged += OnChatStateChanged;
        }
        public void CompleteStartup()
        {
            // A saved session signs the user back in (its AuthStateChanged routes to HomePage); the
            // version gate then runs in the background and blocks the app only if it requires an update.
            global::BellaLio.App.Services.AppServices.Auth.TryRestoreSession();
            // This runs right after the restore attempt, so a user with no saved session lands on
            // AuthPage. If the restore's own event already reached HomePage, nothing more happens,
            // because HomePage is never navigated to while it is shown.
            ApplyNavigationForAuth();
            // The version check is not awaited. OnlyOnRanToCompletion means t.Result is read only
            // after a successful check, so a faulted or cancelled check leaves the app usable. A
            // null result leads to no action.
            _ = global::BellaLio.App.Services.AppServices.Version.CheckForceUpdateRequiredAsync().ContinueWith(
                static t => { if (t.Result is { } info) global::BellaLio.App.Services.ForceUpdateCoordinator.Handle(info); },
                global::System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        public void ShowUpdatingOverlay(string message)
        {
            // Clearing first replaces any earlier message instead of stacking text blocks.
            _updatingOverlay.Children.Clear();
            _updatingOverlay.Children.Add(new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = message,
                TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                TextAlignment = global::Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center,
                Margin = new global::Microsoft.UI.Xaml.Thickness(32),
                FontSize = 18,
                Foreground = global::Microsoft.UI.Xaml.Application.Current.Resources["PrimaryTextBrush"] as global::Microsoft.UI.Xaml.Media.Brush
            });
            // Nothing here sets _forceUpdateActive, so this overlay covers the UI but does not
            // itself stop navigation.
            _updatingOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
        }
        public void HideUpdatingOverlay()
        {
            // This only collapses the overlay; the old text block stays until the next
            // ShowUpdatingOverlay clears it.
            _updatingOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        /// <summary>
        /// All three fields are recorded before touching the UI. _forceUpdateActive stops
        /// navigation, _forceUpdateInfo lets auth routing re-show the overlay, and
        /// _pendingForceUpdate stays set until some overlay UI has been applied.
        /// </summary>
        public void ShowForceUpdate(global::BellaLio.App.Services.AppVersionService.ForceUpdateInfo info)
        {
            _forceUpdateInfo = info;
            _forceUpdateActive = true;
            _pendingForceUpdate = info;

            if (_contentLoaded)
            {
                ApplyForceUpdateUi(info);
            }
            else
            {
                // Before the root Grid has loaded, the UI work is deferred one dispatcher turn. If
                // it still has not loaded by then, ContentRoot_Loaded applies _pendingForceUpdate
                // instead.
                DispatcherQueue.TryEnqueue(delegate
                {
                    if (_contentLoaded)
                        ApplyForceUpdateUi(info);
                });
            }
        }
        private void ApplyForceUpdateUi(global::BellaLio.App.Services.AppVersionService.ForceUpdateInfo info)
        {
            try
            {
                // The panel is built once and reused on later calls.
                if (_forceUpdatePanel == null)
                {
                    _forceUpdatePanel = new global::BellaLio.App.Controls.ForceUpdatePanel
                    {
                        HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                        VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Stretch
                    };
                }
                // An element can have only one parent, so the panel is added only when it is not
                // already a child. This also re-adds it after the fallback has cleared the
                // overlay.
                if (!_forceUpdateOverlay.Children.Contains(_forceUpdatePanel))
                {
                    _forceUpdateOverlay.Children.Add(_forceUpdatePanel);
                }
                _forceUpdateOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                // Bind runs after the overlay is visible. If building or binding throws, the catch
                // switches to the text fallback, which clears _pendingForceUpdate itself.
                _forceUpdatePanel.Bind(info);
                _pendingForceUpdate = null;
            }
            catch (global::System.Exception)
            {
                ApplyForceUpdateUiFallback(info);
            }
        }
        private void ApplyForceUpdateUiFallback(global::BellaLio.App.Services.AppVersionService.ForceUpdateInfo info)
        {
            // Clearing removes any partly set-up panel, so the fallback layout becomes the
            // overlay's only child.
            _forceUpdateOverlay.Children.Clear();
            _forceUpdateOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;

            var text = new global::Microsoft.UI.Xaml.Controls.TextBlock
            {
                // A null, empty or whitespace message is replaced by the built-in sentence.
                Text = string.IsNullOrWhiteSpace(info.Message)
                    ? "A new version of BellaLio is required."
                    : info.Message,
                TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap,
                TextAlignment = global::Microsoft.UI.Xaml.TextAlignment.Center,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center,
                Margin = new global::Microsoft.UI.Xaml.Thickness(32),
                FontSize = 16
            };

            var btn = new global::Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Open download page",
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Bottom,
                Margin = new global::Microsoft.UI.Xaml.Thickness(0, 0, 0, 48)
            };
            // The button passes the info's download URL to WindowsAutoUpdateService, and the
            // overlay stays visible afterwards.
            btn.Click += (_, _) => global::BellaLio.App.Services.WindowsAutoUpdateService.OpenDownloadPage(info.DownloadUrl);

            // Both children share the Grid's single cell: the text is centred and the button is
            // pinned 48 units above the bottom edge.
            var layout = new global::Microsoft.UI.Xaml.Controls.Grid();
            layout.Children.Add(text);
            layout.Children.Add(btn);
            _forceUpdateOverlay.Children.Add(layout);

            // This is cleared so ContentRoot_Loaded does not reapply the update and replace this
            // fallback.
            _pendingForceUpdate = null;
        }
        private void OnAuthStateChanged()
        {
            // Frame navigation must run on the UI thread. On that thread the routing runs at once;
            // from any other thread it is queued on the window's dispatcher.
            if (DispatcherQueue.HasThreadAccess)
            {
                ApplyNavigationForAuth();
                return;
            }
            DispatcherQueue.TryEnqueue(ApplyNavigationForAuth);
        }
        private void ApplyNavigationForAuth()
        {
            // While a force update is active, sign-in changes never navigate. They only bring the
            // overlay back if it is not visible; for example, a sign-out after the update screen
            // appeared leaves that screen in place.
            if (_forceUpdateActive)
            {
                if (_forceUpdateInfo != null && _forceUpdateOverlay.Visibility != global::Microsoft.UI.Xaml.Visibility.Visible)
                {
                    ShowForceUpdate(_forceUpdateInfo);
                }
                return;
            }
            if (global::BellaLio.App.Services.AppServices.Auth.CurrentUser == null)
            {
                try
                {
                    // The stacks are cleared both before and after navigating, because Navigate
                    // pushes the page being left onto BackStack. The second clear stops GoBack
                    // from returning to a signed-in page. Clearing errors are ignored so the move
                    // to AuthPage still happens.
                    RootFrame.BackStack.Clear();
                    RootFrame.ForwardStack.Clear();
                }
                catch { }
                RootFrame.Navigate(typeof(global::BellaLio.App.Views.AuthPage));
                try { RootFrame.BackStack.Clear(); } catch { }
                // Speech, Unity and study state are torn down only on this signed-out branch.
                StopApiSessions();
            }
            else if (!(RootFrame.Content is global::BellaLio.App.Views.HomePage))
            {
                // This is skipped when HomePage is already shown, so repeated auth events do not
                // pile up HomePage entries.
                RootFrame.Navigate(typeof(global::BellaLio.App.Views.HomePage));
            }
        }
        private static void StopApiSessions()
        {
            try
            {
                // These three resets share one try block, so a throw in an earlier one skips the
                // later ones. The talk-session end and the Unity shutdown below run either way.
                global::BellaLio.App.Services.AppServices.Chat.TalkWithAiMode = false;
                global::BellaLio.App.Helpers.UnityAvatarBridge.LandscapeFramingEnabled = true;
                global::BellaLio.App.Helpers.StudyUnitySessionState.Clear();
            }
            catch { }
            // The talk session end is not awaited, so sign-out routing does not wait on it.
            _ = global::BellaLio.App.Services.AppServices.Speech.EndTalkSessionAsync();
            if (global::BellaLio.App.Services.AppServices.Unity.IsRunning)
            {
                // Shutdown runs on a pool thread so the UI thread is not held up, and any
                // exception from it is dropped.
                _ = global::System.Threading.Tasks.Task.Run(static () =>
                {
                    try { global::BellaLio.App.Services.AppServices.Unity.Shutdown(); }
                    catch { }
                });
            }
        }
        /// <summary>
        /// Returns whether a user is signed in. When none is, it also runs auth routing, so callers
        /// only need to return on false.
        /// </summary>
        private bool RequireSignedIn()
        {
            if (global::BellaLio.App.Services.AppServices.Auth.CurrentUser != null)
            {
                return true;
            }
            ApplyNavigationForAuth();
            return false;
        }
        public void NavigateTo(global::System.Type pageType, object? param = null)
        {
            // Unlike the page helpers, which check only sign-in, NavigateTo also refuses every
            // target while a force update is active.
            if (_forceUpdateActive)
            {
                return;
            }
            // AuthPage is the one target allowed while signed out.
            if (pageType != typeof(global::BellaLio.App.Views.AuthPage) && !RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(pageType, param);
        }

        public void GoAuth()
        {
            ApplyNavigationForAuth();
        }

        public void GoHome()
        {
            // This helper and the page helpers after it share this guard before passing their page
            // type and optional parameter to RootFrame.Navigate.
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.HomePage));
        }

        public void GoChat()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.ChatPage));
        }

        public void GoSettings()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.SettingsPage));
        }

        public void GoTool(string toolId)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.ToolFlowPage), toolId);
        }

        public void GoUnity(string mode)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            // A null from NormalizeUnityMode falls back to the fixed default mode string.
            var m = global::BellaLio.App.Helpers.TalkModeHelper.NormalizeUnityMode(mode) ?? "actraa";
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.UnityTalkPage), global::BellaLio.App.Models.UnityTalkNavigation.Free(m));
        }

        public void GoToolUnity(global::BellaLio.App.Models.ToolUnityNav nav)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.UnityTalkPage), global::BellaLio.App.Models.UnityTalkNavigation.Tool(nav));
        }

        public void GoStudentDashboard()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudentDashboardPage));
        }

        public void GoMyBookHome()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.MyBookHomePage));
        }

        public void GoStudyMasterHome()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudyMasterHomePage));
        }

        public void GoLearnLangHome()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.LearnLangHomePage));
        }

        public void GoTestSetup()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TestSetupPage));
        }

        public void GoStudyModelSelect(global::BellaLio.App.Models.StudyModelSelectNav nav)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudyModelSelectPage), nav);
        }

        public void GoStudySyllabus(int sessionId)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudySyllabusPage), sessionId);
        }

        public void GoStudyLesson(global::BellaLio.App.Models.StudyLessonNav nav)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudyLessonPage), nav);
        }

        public void GoStudyUnity(global::BellaLio.App.Models.StudyLessonNav nav)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            // If the current page hosts a study Unity session that accepts the phase switch in
            // place, no new page is navigated to.
            var host = TryGetActiveStudyUnityHost();
            if (host != null && host.TrySwitchPhaseInPlace(nav))
                return;
            // Otherwise the phase picks the page, and any phase other than Doubt, Summary or
            // Practice opens StudyUnityExplanationPage. For example, if a practice page's host
            // declines a Summary switch, the frame opens StudyUnitySummaryPage with
            // UnityTalkNavigation.Study(nav).
            var page = nav.Phase switch
            {
                global::BellaLio.App.Models.StudyLessonPhase.Doubt =>
                    typeof(global::BellaLio.App.Views.StudyUnityDoubtPage),
                global::BellaLio.App.Models.StudyLessonPhase.Summary =>
                    typeof(global::BellaLio.App.Views.StudyUnitySummaryPage),
                global::BellaLio.App.Models.StudyLessonPhase.Practice =>
                    typeof(global::BellaLio.App.Views.StudyUnityPracticePage),
                _ => typeof(global::BellaLio.App.Views.StudyUnityExplanationPage)
            };
            RootFrame.Navigate(page, global::BellaLio.App.Models.UnityTalkNavigation.Study(nav));
        }

        /// <summary>
        /// Being static, it reaches the frame through App.MainWindowInstance rather than this. It
        /// returns null when that instance is not a MainWindow or the current page is not one of
        /// the four study Unity pages.
        /// </summary>
        private static global::BellaLio.App.Controls.StudyUnitySessionHost? TryGetActiveStudyUnityHost()
        {
            if (global::BellaLio.App.App.MainWindowInstance is not MainWindow main
                || main.RootFrame is not { } frame)
            {
                return null;
            }
            return frame.Content switch
            {
                global::BellaLio.App.Views.StudyUnityExplanationPage exp => exp.SessionHost,
                global::BellaLio.App.Views.StudyUnityPracticePage prac => prac.SessionHost,
                global::BellaLio.App.Views.StudyUnityDoubtPage dbt => dbt.SessionHost,
                global::BellaLio.App.Views.StudyUnitySummaryPage sum => sum.SessionHost,
                _ => null
            };
        }

        public void GoStudyCompleted(int sessionId)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StudyCourseCompletedPage), sessionId);
        }

        public void GoTestExam(string sessionId)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TestExamPage), sessionId);
        }

        public void GoTestResult(string sessionId)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TestResultPage), sessionId);
        }

        public void GoCourseCertificate(global::BellaLio.App.Models.CourseCertificate certificate)
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(
                typeof(global::BellaLio.App.Views.CourseCertificatePage),
                new global::BellaLio.App.Models.CourseCertificateNav { Certificate = certificate });
        }

        public void GoCareerLaunch()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.CareerLaunchPage));
        }

        public void GoBellaLioCoder()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.BellaLioCoderPage));
        }

        public void GoLogicBooster()
        {
            if (!RequireSignedIn())
            {
                return;
            }
            // Pending chat replies and assistant playback are stopped before leaving, and failures
            // in either are ignored so the navigation still happens.
            try { global::BellaLio.App.Services.AppServices.Chat.CancelPendingReplies(); } catch { }
            try { global::BellaLio.App.Services.AppServices.Speech.StopAssistantPlaybackQuiet(); } catch { }
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.LogicBoosterPage));
        }
        public void GoHabitSchedule(global::BellaLio.App.Views.HabitScheduleNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.HabitSchedulePage), nav);
        }
        public void GoSchedulerWeek(global::BellaLio.App.Views.SchedulerWeekNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.SchedulerWeekPage), nav);
        }

        public void GoResearchBrief(global::BellaLio.App.Views.ResearchBriefNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.ResearchBriefPage), nav);
        }

        public void GoSupervisorReview(global::BellaLio.App.Views.SupervisorReviewNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.SupervisorReviewPage), nav);
        }

        public void GoTeachersHome()
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TeachersHomePage));
        }
        public void GoTeachersUnitPlan()
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TeachersUnitPlanPage));
        }
        public void GoTeachersLesson()
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TeachersLessonPage));
        }
        public void GoTeachersWorksheet()
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TeachersWorksheetPage));
        }
        public void GoTeachersTestPaper()
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.TeachersTestPaperPage));
        }

        public void GoWriteCheckReview(global::BellaLio.App.Views.WriteCheckReviewNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.WriteCheckReviewPage), nav);
        }

        public void GoDebateSummary(global::BellaLio.App.Views.DebateSummaryNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.DebateSummaryPage), nav);
        }

        public void GoInterviewFeedback(global::BellaLio.App.Views.InterviewFeedbackNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.InterviewFeedbackPage), nav);
        }

        public void GoInterviewFeedback(global::BellaLio.App.Models.InterviewFeedbackPayload payload)
        {
            if (!RequireSignedIn()) return;
            // The payload's three fields are copied into the view's nav object, so both overloads
            // open the same page with the same parameter type.
            RootFrame.Navigate(
                typeof(global::BellaLio.App.Views.InterviewFeedbackPage),
                new global::BellaLio.App.Views.InterviewFeedbackNav
                {
                    Role = payload.Role,
                    InterviewType = payload.InterviewType,
                    FeedbackMarkdown = payload.FeedbackMarkdown
                });
        }

        public void GoStageProSummary(global::BellaLio.App.Views.StageProSummaryNav nav)
        {
            if (!RequireSignedIn()) return;
            RootFrame.Navigate(typeof(global::BellaLio.App.Views.StageProSummaryPage), nav);
        }

        public void GoRecallWithTopic(string topic)
        {
            if (!RequireSignedIn())
            {
                return;
            }

            // The recall session starts without being awaited. The continuation runs however the
            // task ends, whether it succeeded, faulted or was cancelled, and queues GoChat.
            _ = global::BellaLio.App.Services.AppServices.Chat.RecallGuru.StartWithTopicAsync(
                    global::BellaLio.App.Services.AppServices.Chat,
                    "Zensanex AI",
                    topic,
                    default(global::System.Threading.CancellationToken))
                .ContinueWith<bool>(TryNavigateToChat);
        }

        public void GoBack()
        {
            // A signed-out user is handled by auth routing instead of stepping back.
            if (global::BellaLio.App.Services.AppServices.Auth.CurrentUser == null)
            {
                ApplyNavigationForAuth();
                return;
            }
            if (RootFrame.CanGoBack)
            {
                RootFrame.GoBack();
            }
            else
            {
                // With no back entry, HomePage is the fallback target, and GoHome repeats the
                // sign-in check.
                GoHome();
            }
        }

        private void OnNavigated(object sender, global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            if (_forceUpdateActive)
            {
                return;
            }
            // The setup is queued, so it runs after this Navigated handler returns and reads
            // RootFrame.Content at that later time rather than e.Content.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (RootFrame.Content is global::Microsoft.UI.Xaml.Controls.Page page)
                {
                    global::BellaLio.App.Helpers.NestedScrollAssist.ConfigureScrollChains(page);
                    global::BellaLio.App.Helpers.PageCopyright.TryAttachToPage(page);
                }
            });
        }

        private void ContentRoot_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The flag is set before applying, so later ShowForceUpdate calls apply directly
            // instead of deferring.
            _contentLoaded = true;
            if (_pendingForceUpdate != null)
            {
                ApplyForceUpdateUi(_pendingForceUpdate);
            }
        }

        private void OnChatStateChanged()
        {
            DispatcherQueue.TryEnqueue(static () =>
            {
            });
        }

        private bool TryNavigateToChat(global::System.Threading.Tasks.Task _)
        {
            // A continuation may run off the UI thread, so GoChat is queued on the dispatcher. The
            // returned bool tells only whether queuing succeeded, and the caller discards it.
            return DispatcherQueue.TryEnqueue(GoChat);
        }
        private readonly global::Microsoft.UI.Xaml.Controls.Frame _rootFrame;
        /// <summary>
        /// ShowForceUpdate sets this. When it is true, NavigateTo and OnNavigated return early, and
        /// auth routing only maintains the overlay.
        /// </summary>
        private bool _forceUpdateActive;
        /// <summary>
        /// Holds the last update info so ApplyNavigationForAuth can re-show the overlay.
        /// </summary>
        private global::BellaLio.App.Services.AppVersionService.ForceUpdateInfo? _forceUpdateInfo;
        private readonly global::Microsoft.UI.Xaml.Controls.Grid _contentRoot;
        private readonly global::Microsoft.UI.Xaml.Controls.Grid _forceUpdateOverlay;
        private readonly global::Microsoft.UI.Xaml.Controls.Grid _updatingOverlay;
        private global::BellaLio.App.Controls.ForceUpdatePanel? _forceUpdatePanel;
        /// <summary>
        /// Set once by ContentRoot_Loaded.
        /// </summary>
        private bool _contentLoaded;
        /// <summary>
        /// Non-null from ShowForceUpdate until some overlay UI, panel or fallback, has been
        /// applied.
        /// </summary>
        private global::BellaLio.App.Services.AppVersionService.ForceUpdateInfo? _pendingForceUpdate;
    }
}
