/*
 * Tests read the company directory through the /dingtalk endpoints: the flat department list, a
 * department's members and the contact tree, all against the directory TestApp writes, which adds
 * department 7 with 150 members to the sample. The last test checks that a key pair the directory
 * refuses gives a failure message or empty lists, not an error.
 */
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace app.Tests
{
    public class DirectoryTests
    {
        /// <summary>
        /// Takes each element's id from a JSON array; throws if the value is not an array or an
        /// element has no id.
        /// </summary>
        static string[] Ids(JsonElement list)
        {
            return list.EnumerateArray().Select(a => a.GetProperty("id").GetString()).ToArray();
        }

        [Fact]
        public async Task DepartmentsListsEveryDepartmentWithOthersLast()
        {
            using var factory = TestApp.Start();
            var list = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/dingtalk/departments");
            // Departments 2 and 4, named with the two spellings of "other", are expected last
            // while the rest keep their listed order.
            Assert.Equal(new[] { "3", "6", "7", "5", "2", "4" }, Ids(list));
            Assert.Equal(new[] { "其它", "其他" }, list.EnumerateArray().Skip(4).Select(a => a.GetProperty("name").GetString()));
        }

        [Fact]
        public async Task DepartmentUsersComeBackWholeFromTheRootByDefault()
        {
            using var factory = TestApp.Start();
            var client = factory.CreateClient();
            // With no dept the root department is used, and only zhangsan sits there directly.
            Assert.Equal(new[] { "zhangsan" }, Ids(await client.GetFromJsonAsync<JsonElement>("/dingtalk/departmentusers")));
            var big = await client.GetFromJsonAsync<JsonElement>("/dingtalk/departmentusers?dept=7");
            // All 150 members of department 7 must come back in file order, so no page size may
            // cut the list short.
            Assert.Equal(Enumerable.Range(0, 150).Select(i => "member" + i), Ids(big));
        }

        [Fact]
        public async Task ContactGivesTheTreeWithTheListedDepartmentsMembers()
        {
            using var factory = TestApp.Start();
            var client = factory.CreateClient();
            // Departments 1 and 5 are the ones whose members are wanted; the whole department tree
            // still comes back, with 5 nested under 3, so it is missing from the top level.
            var ret = await client.GetFromJsonAsync<JsonElement>("/dingtalk/contact?depts=1,5");
            Assert.True(ret.GetProperty("success").GetBoolean());
            var data = ret.GetProperty("data");
            Assert.Equal(new[] { "1", "2", "3", "4", "6", "7" }, Ids(data));
            // Member entries get ids of the form userid_ plus the user id, keeping them apart from
            // department ids.
            Assert.Equal(new[] { "userid_zhangsan" }, Ids(data[0].GetProperty("children")));
            var backend = data[2].GetProperty("children")[0];
            Assert.Equal("5", backend.GetProperty("id").GetString());
            Assert.Equal("leaf", backend.GetProperty("children")[0].GetProperty("type").GetString());
            Assert.Equal(new[] { "userid_wangwu" }, Ids(backend.GetProperty("children")));
            // Department 7 has 150 members but was not listed in depts, so its children stay
            // empty.
            Assert.Empty(data[5].GetProperty("children").EnumerateArray());

            // method=tree nests departments under their parents, leaving only 1 at the top.
            var tree = (await client.GetFromJsonAsync<JsonElement>("/dingtalk/contact?method=tree")).GetProperty("data");
            Assert.Equal(new[] { "1" }, Ids(tree));
            Assert.Equal(new[] { "2", "3", "4", "6", "7" }, Ids(tree[0].GetProperty("children")));
            var members = (await client.GetFromJsonAsync<JsonElement>("/dingtalk/contact?dept=7")).GetProperty("data");
            Assert.Equal(150, members.GetArrayLength());
        }

        [Fact]
        public async Task KeysThatTheDirectoryRefusesGiveNothing()
        {
            // The refused host has an app key the directory accepts but a different secret, so
            // every directory call is turned down.
            using var factory = TestApp.Start("Dingtalk:refused:AppKey", "dingsampleappkey", "Dingtalk:refused:Secret", "another-secret");
            var client = factory.CreateClient();
            client.BaseAddress = new Uri("http://refused/");
            var ret = await client.GetFromJsonAsync<JsonElement>("/dingtalk/contact?depts=1");
            Assert.False(ret.GetProperty("success").GetBoolean());
            Assert.Equal("钉钉未开通或配置无效，请管理人员检查配置是否正确", ret.GetProperty("message").GetString());
            // The list endpoints give empty arrays on refusal rather than a failure object.
            Assert.Empty(Ids(await client.GetFromJsonAsync<JsonElement>("/dingtalk/departments")));
            Assert.Empty(Ids(await client.GetFromJsonAsync<JsonElement>("/dingtalk/departmentusers")));
        }
    }
}
