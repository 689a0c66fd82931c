using System;
using System.IO;
using IdsIfcValidator.Setup;
using Xunit;

// Тесты меняют переменные окружения, рабочую папку и Console — по одному за раз.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IdsCoreSetup.Tests
{
    /// <summary>Временная папка теста. Под Mono в неё смотрят ApplicationData (XDG_CONFIG_HOME)
    /// и Program Files (рабочая папка), так что тесты не трогают настоящий профиль.</summary>
    internal sealed class Sandbox : IDisposable
    {
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _oldDir = Directory.GetCurrentDirectory();

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "idscore-" + Guid.NewGuid().ToString("N"));

        public Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Directory.SetCurrentDirectory(Root);
        }

        /// <summary>Запуск IdsCoreSetup.exe с этой командной строкой: точка входа сборки,
        /// вывод консоли — в output.</summary>
        public int Setup(out string output, params string[] args)
        {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            var writer = new StringWriter();
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = writer.ToString();
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Directory.Delete(Root, true);
        }
    }
}
