using Microsoft.UI.Xaml;
using BellaLio.App.Helpers;
using BellaLio.App.Models;
using BellaLio.App.Services;

namespace BellaLio.App;

/// <summary>
/// Opens a tool flow that a setup step has prepared as a live avatar session (the StagePro
/// simulator): the session is started with the prepared payload, then the talk page opens.
/// </summary>
public static class Navigation
{
    /// <param name="flow">The flow being opened; its GenerateOptions join the start payload.</param>
    /// <param name="title">Display name of the session, named in the notice if the start fails.</param>
    /// <param name="context">The talk page to open and the session's start payload.</param>
    public static async void NavigateToolFlow(
        ToolFlowConfig flow,
        string title,
        (ToolUnityNav Talk, Dictionary<string, string> Payload) context)
    {
        if (App.MainWindowInstance is not MainWindow shell)
            return;
        var payload = new Dictionary<string, string>(context.Payload);
        foreach (var (key, value) in flow.GenerateOptions)
            payload[key] = value?.ToString() ?? "";
        try
        {
            // Same order as a talk model picked in the model step: speech waits for the avatar,
            // and the session starts in talk mode before the page opens.
            UnityTalkSpeechCoordinator.BeginSession();
            AppServices.Chat.TalkWithAiMode = true;
            await AppServices.Chat.StartToolSessionAsync(context.Talk.ToolRouteId, payload);
            shell.GoToolUnity(context.Talk);
        }
        catch (Exception ex)
        {
            UiNotice.ShowError(shell.Content as FrameworkElement, $"{title}: {ApiErrorMessages.FromException(ex)}");
        }
    }
}
