// Stand-in for MahApps.Metro and MahApps.Metro.IconPacks, which no package registry here serves.
// The dialogs are printed on the console; a message dialog waits for its answer, which the operator
// gives (Answer) or a test queues beforehand, in order. The icons are plain classes. Only
// MetroWindow is a WPF type.
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window;
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Negative = 0,
        Affirmative = 1
    }

    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
    }

    public class ProgressDialogController(string title)
    {
        public void SetIndeterminate()
        {
        }

        public Task CloseAsync()
        {
            Console.WriteLine($"[dialog] progress closed: {title}");
            return Task.CompletedTask;
        }
    }

    public class DialogCoordinator
    {
        public static DialogCoordinator Instance { get; } = new();

        private readonly Lock _lock = new();
        private readonly Queue<MessageDialogResult> _answers = new();
        private readonly Queue<TaskCompletionSource<MessageDialogResult>> _waiting = new();

        /// <summary>
        /// Every dialog shown, in order: (title, message).
        /// </summary>
        public ConcurrentQueue<(string Title, string Message)> Shown { get; } = new();

        /// <summary>
        /// A message dialog is open and no answer has been given for it.
        /// </summary>
        public bool IsWaitingForAnswer
        {
            get
            {
                lock (_lock)
                    return _waiting.Count > 0;
            }
        }

        /// <summary>
        /// Answers the open message dialog, or else the next one to open.
        /// </summary>
        public void Answer(MessageDialogResult result)
        {
            lock (_lock)
            {
                if (_waiting.TryDequeue(out var dialog))
                    dialog.SetResult(result);
                else
                    _answers.Enqueue(result);
            }
        }

        public Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings? settings = null)
        {
            settings ??= new MetroDialogSettings();
            var buttons = style == MessageDialogStyle.AffirmativeAndNegative
                ? $"[{settings.AffirmativeButtonText}] [{settings.NegativeButtonText}]"
                : $"[{settings.AffirmativeButtonText}]";
            Shown.Enqueue((title, message));
            Console.WriteLine($"[dialog] {title}: {message} {buttons}");

            lock (_lock)
            {
                if (_answers.TryDequeue(out var answer))
                    return Task.FromResult(answer);

                var dialog = new TaskCompletionSource<MessageDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiting.Enqueue(dialog);
                return dialog.Task;
            }
        }

        public Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message)
        {
            Shown.Enqueue((title, message));
            Console.WriteLine($"[dialog] progress opened: {title}: {message}");
            return Task.FromResult(new ProgressDialogController(title));
        }
    }
}

namespace MahApps.Metro.IconPacks
{
    public enum PackIconUniconsKind
    {
        BoltAlt
    }

    public enum PackIconCodiconsKind
    {
        Move
    }

    public class PackIconUnicons
    {
        public PackIconUniconsKind Kind { get; set; }
    }

    public class PackIconCodicons
    {
        public PackIconCodiconsKind Kind { get; set; }
    }
}
