using System;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace app.Tests
{
    /// <summary>Starts the real Program, run from src/ as the README says, with its own upload folder and the
    /// tests' example page.</summary>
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
            // The sample directory, with the tests' own members: a department of 150, and two members whose
            // avatars are small pictures that the tests write.
            var temp = Directory.CreateTempSubdirectory().FullName;
            var company = JsonNode.Parse(File.ReadAllText("../stubs/dingtalk.json"));
            company["departments"].AsArray().Add(new JsonObject { ["id"] = "7", ["name"] = "大部门", ["parentid"] = "1" });
            for (int i = 0; i < 150; i++)
                company["users"].AsArray().Add(User("member" + i, "7", ""));
            foreach (var picture in new[] { "face.png", "face.jpg" })
            {
                File.WriteAllBytes(Path.Combine(temp, picture), new byte[] { 1, 2, 3 });
                company["users"].AsArray().Add(User(picture.Replace('.', '-'), "6", new Uri(Path.Combine(temp, picture)).AbsoluteUri));
            }
            File.WriteAllText(Path.Combine(temp, "dingtalk.json"), company.ToJsonString());
            Environment.SetEnvironmentVariable("DINGTALK_DIRECTORY", Path.Combine(temp, "dingtalk.json"));
        }

        static JsonObject User(string userid, string dept, string avatar)
        {
            return new JsonObject { ["userid"] = userid, ["name"] = userid.ToUpper(), ["avatar"] = avatar, ["department"] = new JsonArray(dept) };
        }

        /// <summary>settings: name, value, name, value, ...</summary>
        public static WebApplicationFactory<Program> Start(params string[] settings)
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(TestApp).Assembly));
                builder.UseSetting("UploadPath", Upload);
                for (int i = 0; i < settings.Length; i += 2)
                    builder.UseSetting(settings[i], settings[i + 1]);
            });
        }
    }
}
