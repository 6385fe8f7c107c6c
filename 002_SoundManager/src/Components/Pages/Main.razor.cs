using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SoundManager.Components.Pages
{
    /// <summary>
    /// The main window's page.
    /// </summary>
    [Route("/Main")]
    public class Main : ComponentBase
    {
        protected override void OnInitialized()
        {
            if (WindowBase<MainWindow, MainPage>.Instance is { } mainWindow)
            {
                mainWindow.CurrentMain = this;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
        }

        /// <summary>Redraws the list rows of these sounds with their new waveform previews.</summary>
        public Task RefreshWaveformPreviewListAsync(int[] soundIds) => Task.CompletedTask;
    }
}
