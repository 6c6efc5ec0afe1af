// Stand-in for the test executive's IDEA.* libraries (the host program, its services and settings,
// the Jupiter controller and its state machine), which no package registry here serves. The host and
// the controller are not rebuilt: these classes hold the state that the plug-in reads and writes, do
// the plain work their names say, and print one line for each change of a device or of the host.
// Only WindowManager is a WPF type.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using IDEA.CommonModels.Enums;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices.Jupiter.Events;
using IDEA.Hardware.Interfaces;
using IDEA.Settings.Attributes;
using IDEA.Settings.Interfaces;
using IDEA.TestExecutive.App.Models;
using IDEA.TestExecutive.App.ScriptChanger;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.DB;
using Prism.Commands;
using Prism.Mvvm;

namespace IDEA.CommonModels.Interfaces
{
    public interface ITEModelDataProvider
    {
        T ReadModelParameters<T>(string column);
    }
}

namespace IDEA.CommonModels
{
    /// <summary>
    /// The current model's data, from text such as "Enter Bypass Mode?=true;Conveyor Length=250".
    /// </summary>
    public class ModelDataProvider(string text) : ITEModelDataProvider
    {
        private readonly Dictionary<string, string> _values = text
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair => pair.Split('=', 2, StringSplitOptions.TrimEntries))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");

        public T ReadModelParameters<T>(string column)
        {
            if (!_values.TryGetValue(column, out var value))
                throw new KeyNotFoundException($"The model has no column '{column}'");

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace IDEA.CommonModels.Enums
{
    public enum IODeviceType
    {
        Event,
        Register
    }
}

namespace IDEA.CommonModels.Settings
{
    /// <summary>
    /// Only anchors the namespace that a file of the plug-in names; no type of it is used.
    /// </summary>
    internal class NamespaceAnchor;
}

namespace IDEA.Hardware.Devices.Jupiter.Events
{
    public delegate void CustomSignalEventHandler(IStateMachine sender, int nest, uint signal);
}

namespace IDEA.Hardware.Interfaces
{
    public interface IStateMachine
    {
        object Device { get; }

        event CustomSignalEventHandler EventCustomSignal;

        void Initialize();

        void Ready();

        void Disable();

        void SendCustomSignal(uint signal);

        uint ReadMemory(int address);

        void WriteMemory(int address, uint value);
    }
}

namespace IDEA.Hardware.Devices.Jupiter
{
    /// <summary>
    /// The controller's input and output ports; the device's side sets the inputs and reads the
    /// outputs.
    /// </summary>
    public class JupiterController
    {
        private readonly ConcurrentDictionary<(IODeviceType, int), int> _inputs = new();
        private readonly ConcurrentDictionary<(IODeviceType, int), int> _outputs = new();

        public int GetInputPort(IODeviceType type, int port) => _inputs.GetValueOrDefault((type, port));

        public void SetInputPort(IODeviceType type, int port, int value) => _inputs[(type, port)] = value;

        public int GetOutputPort(IODeviceType type, int port) => _outputs.GetValueOrDefault((type, port));

        public void SetOutputBit(int port, IODeviceType type, int bit, bool state)
        {
            _outputs.AddOrUpdate((type, port), state ? 1 << bit : 0,
                (_, value) => state ? value | (1 << bit) : value & ~(1 << bit));
            Console.WriteLine($"[jupiter] {type} output {port} bit {bit} = {(state ? 1 : 0)}");
        }
    }

    public enum StateMachineState
    {
        Idle,
        Initialized,
        Ready,
        Disabled
    }

    /// <summary>
    /// The state machine that runs on the Jupiter controller, without its firmware: RAM cells, the
    /// signals sent to it, its state, and RaiseCustomSignal for the signals it sends.
    /// </summary>
    public class StateMachine(JupiterController controller) : IStateMachine
    {
        private readonly ConcurrentDictionary<int, uint> _ram = new();

        public object Device => controller;

        public StateMachineState State { get; private set; }

        public ConcurrentQueue<uint> SentSignals { get; } = new();

        public event CustomSignalEventHandler? EventCustomSignal;

        public void Initialize() => SetState(StateMachineState.Initialized);

        public void Ready() => SetState(StateMachineState.Ready);

        public void Disable() => SetState(StateMachineState.Disabled);

        public void SendCustomSignal(uint signal)
        {
            SentSignals.Enqueue(signal);
            Console.WriteLine($"[state machine] signal {signal} sent");
        }

        public uint ReadMemory(int address) => _ram.GetValueOrDefault(address);

        public void WriteMemory(int address, uint value)
        {
            _ram[address] = value;
            Console.WriteLine($"[state machine] RAM {address} = {value}");
        }

        public void RaiseCustomSignal(int nest, uint signal) => EventCustomSignal?.Invoke(this, nest, signal);

        private void SetState(StateMachineState state)
        {
            State = state;
            Console.WriteLine($"[state machine] {state}");
        }
    }
}

namespace IDEA.Hardware.Services
{
    public class DeviceServiceManager
    {
        public static DeviceServiceManager Instance { get; } = new();

        private readonly ConcurrentDictionary<Type, object> _services = new();

        public void AddService(object service) => _services[service.GetType()] = service;

        public void RemoveService<T>() => _services.TryRemove(typeof(T), out _);

        public T? GetService<T>() where T : class => _services.GetValueOrDefault(typeof(T)) as T;
    }
}

namespace IDEA.Settings.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonDefaultValueAttribute(object value) : Attribute
    {
        public object Value { get; } = value;
    }
}

namespace IDEA.Settings.Serialization
{
    /// <summary>
    /// Reads an object by setting each JsonDefaultValue first and the JSON's properties after;
    /// writes its public properties.
    /// </summary>
    public class JsonAdvConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsClass;

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert))!;

        private class Converter<T> : JsonConverter<T> where T : class
        {
            private static readonly PropertyInfo[] Properties = typeof(T)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .ToArray();

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var value = (T)Activator.CreateInstance(typeToConvert)!;
                foreach (var property in Properties)
                {
                    if (property.GetCustomAttribute<JsonDefaultValueAttribute>() is { } defaultValue)
                        property.SetValue(value,
                            Convert.ChangeType(defaultValue.Value, property.PropertyType, CultureInfo.InvariantCulture));
                }

                using var document = JsonDocument.ParseValue(ref reader);
                foreach (var element in document.RootElement.EnumerateObject())
                {
                    var property = Properties.FirstOrDefault(p =>
                        p.Name.Equals(element.Name, StringComparison.OrdinalIgnoreCase));
                    property?.SetValue(value, element.Value.Deserialize(property.PropertyType, options));
                }

                return value;
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                writer.WriteStartObject();
                foreach (var property in Properties)
                {
                    writer.WritePropertyName(property.Name);
                    JsonSerializer.Serialize(writer, property.GetValue(value), property.PropertyType, options);
                }

                writer.WriteEndObject();
            }
        }
    }
}

namespace IDEA.Settings.Manager
{
    /// <summary>
    /// The settings store: the nodes of settings.json beside the program.
    /// </summary>
    public class SettingsManager
    {
        public static SettingsManager Instance { get; } = new();

        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
        private readonly string _path = Path.Combine(AppContext.BaseDirectory, "settings.json");
        private readonly JsonObject _root;

        private SettingsManager()
        {
            _root = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path))!.AsObject() : new JsonObject();
        }

        public T? GetNode<T>(string name) where T : class
        {
            lock (_root)
                return _root[name]?.Deserialize<T>(Options);
        }

        public void SetNode<T>(string name, T value)
        {
            lock (_root)
            {
                _root[name] = JsonSerializer.SerializeToNode(value, Options);
                File.WriteAllText(_path, _root.ToJsonString(Options));
            }

            Console.WriteLine($"[settings] {name} written to settings.json");
        }
    }
}

namespace IDEA.Settings.Interfaces
{
    public interface ISettingsHook
    {
        Task OnSettingsOpened();

        Task OnSettingsSaved();

        Task OnSettingsCanceled();
    }
}

namespace IDEA.Settings.Builder
{
    /// <summary>
    /// Only anchors the namespace that a file of the plug-in names; no type of it is used.
    /// </summary>
    internal class NamespaceAnchor;
}

namespace IDEA.Settings.Builder.Extensions
{
    /// <summary>
    /// Only anchors the namespace that a file of the plug-in names; no type of it is used.
    /// </summary>
    internal class NamespaceAnchor;
}

namespace IDEA.MVVM
{
    public abstract record BindableRecordBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace IDEA.MVVM.Regions.Toolbars
{
    /// <summary>
    /// The host's toolbar.
    /// </summary>
    public class ToolbarRegion : List<IDEA.UI.Wpf.Models.ToolbarItemModel>;
}

namespace IDEA.UI.Wpf.Models
{
    public record ToolbarItemModel(object Icon, string Title, ICommand Command, string ToolTip, string Id);
}

namespace IDEA.UI.Wpf.WindowUtilities
{
    /// <summary>
    /// Keeps one window of its type open, owned by the owner window.
    /// </summary>
    public class WindowManager<TWindow>(Window owner) where TWindow : Window, new()
    {
        private TWindow? _window;

        public void Show()
        {
            if (_window != null)
            {
                _window.Activate();
                return;
            }

            _window = new TWindow { Owner = owner };
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }
    }
}

namespace IDEA.UI.Wpf.Events
{
    /// <summary>
    /// Only anchors the namespace that a file of the plug-in names; no type of it is used.
    /// </summary>
    internal class NamespaceAnchor;
}

namespace IDEA.TestExecutive.DB
{
    public class Script(string name)
    {
        public string Name { get; } = name;
    }
}

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface IBarcodeService
    {
        void SetLoadedScript(Script script);
    }
}

namespace IDEA.TestExecutive.Core.Services
{
    /// <summary>
    /// Holds the host's current script changer. The plug-in's sequence handler names this type
    /// from this namespace.
    /// </summary>
    public interface IScriptChangerService
    {
        ScriptChangerSyncNestMultiScanner? ScriptChanger { get; set; }
    }

    public class ScriptChangerService : IScriptChangerService
    {
        public ScriptChangerSyncNestMultiScanner? ScriptChanger { get; set; }
    }

    public class TestManagerService(int nestCount)
    {
        public string?[] NestStatus { get; } = new string?[nestCount];

        public void SetAllNestStatus(string status)
        {
            Array.Fill(NestStatus, status);
            Console.WriteLine($"[test manager] every nest: {status}");
        }
    }
}

namespace IDEA.TestExecutive.App.Services
{
    public class BarcodeService : IBarcodeService
    {
        public Script? LoadedScript { get; private set; }

        public void SetLoadedScript(Script script)
        {
            LoadedScript = script;
            Console.WriteLine($"[barcode] script {script.Name}");
        }
    }

    public class ScriptLoaderService
    {
        public event Action<Script>? OnScriptLoaded;

        public int LoadScriptDialogsOpened { get; private set; }

        public ICommand OpenLoadScriptCommand => new DelegateCommand(() =>
        {
            LoadScriptDialogsOpened++;
            Console.WriteLine("[script loader] load-script dialog opened");
        });

        public void Load(Script script)
        {
            Console.WriteLine($"[script loader] script {script.Name} loaded");
            OnScriptLoaded?.Invoke(script);
        }
    }

    /// <summary>
    /// The host's settings dialog: its pages and the hooks told of each step.
    /// </summary>
    public class SettingsService
    {
        private readonly List<ISettingsHook> _hooks = [];

        public List<SettingsViewModelBase> Pages { get; } = [];

        public void AddPage(SettingsViewModelBase page) => Pages.Add(page);

        public void AddHook(ISettingsHook hook) => _hooks.Add(hook);

        public async Task OpenAsync()
        {
            foreach (var page in Pages)
                await page.LoadDataTask();
            foreach (var hook in _hooks)
                await hook.OnSettingsOpened();
        }

        public async Task SaveAsync()
        {
            foreach (var page in Pages)
                await page.SaveDataTask();
            foreach (var hook in _hooks)
                await hook.OnSettingsSaved();
        }

        public async Task CancelAsync()
        {
            foreach (var hook in _hooks)
                await hook.OnSettingsCanceled();
        }
    }
}

namespace IDEA.TestExecutive.App.Models
{
    public abstract class SettingsViewModelBase : BindableBase
    {
        protected SettingsViewModelBase(string title, App.Services.SettingsService settingsService)
        {
            Title = title;
        }

        public string Title { get; }

        public abstract Task LoadDataTask();

        public abstract Task SaveDataTask();
    }
}

namespace IDEA.TestExecutive.App.ScriptChanger
{
    /// <summary>
    /// The host's script changer for synchronised nests with several scanners; its own part of the
    /// configuration is a log line here.
    /// </summary>
    public class ScriptChangerSyncNestMultiScanner(IBarcodeService barcodeService)
    {
        protected IBarcodeService BarcodeService { get; } = barcodeService;

        public virtual Task ConfigureTesterOnStartup(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        {
            Console.WriteLine("[script changer] startup configuration done");
            return Task.CompletedTask;
        }

        public virtual Task ConfigureTesterOnModelChanged(IStateMachine stateMachine, ITEModelDataProvider modelProvider)
        {
            Console.WriteLine("[script changer] model change configuration done");
            return Task.CompletedTask;
        }
    }
}
