// Stand-ins for the dialogs of the MAPS application. There are no windows: messages are written to the console
// and kept, a progress dialog shows nothing, and dialogs that need someone to choose are not supported.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace MapsHost
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Gets the messages shown, as "[icon] title: message"
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        public void ShowMessage(string title, string message, ButtonPreset buttonPreset, DialogIcon icon)
        {
            string text = $"[{icon}] {title}: {message}";
            Console.WriteLine(text);
            Messages.Add(text);
        }

        public ColorPromptResult PromptForColor(object color)
        {
            throw new NotSupportedException("The host stand-in has no window to pick a color in.");
        }
    }

    public class DialogFactoryService : IDialogFactoryService
    {
        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string message)
        {
            return new ProgressDialog();
        }

        public ICustomContentDialog CreateCustomContentDialog(string title, object content, ButtonPreset buttonPreset, Enum buttonsAlignment, bool isResizable)
        {
            throw new NotSupportedException("The host stand-in has no window to show custom content in.");
        }

        private class ProgressDialog : IProgressDialogViewModel<IProgressContentViewModel>
        {
            public bool IsCancelVisible { get; set; }

            public void ShowDialog()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
