using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace app.Tests
{
    /// <summary>Starts the real Program, run from src/ as the README says, with its own upload folder.</summary>
    static class TestApp
    {
        public const string Upload = "upload/tests";

        static TestApp()
        {
            // The program's content root is src/; it runs from there, so the files it maps are found there.
            Directory.SetCurrentDirectory(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src")));
            Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_APP", Directory.GetCurrentDirectory());
            if (Directory.Exists(Upload))
                Directory.Delete(Upload, true);
        }

        /// <summary>settings: name, value, name, value, ...</summary>
        public static WebApplicationFactory<Program> Start(params string[] settings)
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                builder.UseSetting("UploadPath", Upload);
                for (int i = 0; i < settings.Length; i += 2)
                    builder.UseSetting(settings[i], settings[i + 1]);
            });
        }
    }
}
