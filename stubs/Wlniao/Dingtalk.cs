// Stand-in for the Wlniao.Dingtalk package, which no registry here serves: instead of DingTalk's servers it answers
// from the company directory file named by the environment variable DINGTALK_DIRECTORY (see stubs/dingtalk.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Wlniao.Dingtalk.Models;

namespace Wlniao.Dingtalk.Models
{
    public class Department
    {
        public string id { get; set; }
        public string name { get; set; }
        public string parentid { get; set; }
    }

    public class User
    {
        public string userid { get; set; }
        public string name { get; set; }
        public string avatar { get; set; }
        public string mobile { get; set; }
        public string position { get; set; }
        public List<string> department { get; set; }
    }
}

namespace Wlniao.Dingtalk
{
    public class ClientContact
    {
        class Company
        {
            public string appkey { get; set; }
            public string secret { get; set; }
            public Dictionary<string, string> codes { get; set; }
            public List<Department> departments { get; set; }
            public List<User> users { get; set; }
        }

        private readonly string appkey;
        private readonly string secret;

        public ClientContact(string appkey, string secret)
        {
            this.appkey = appkey;
            this.secret = secret;
        }

        private ApiResult<T> Ask<T>(Func<Company, ApiResult<T>> answer)
        {
            // Every call reads and parses the directory file afresh rather than asking DingTalk's
            // servers, so a missing file or a refused key pair comes back as success false with an
            // empty code, where the real client's answer depends on DingTalk's reply.
            var file = Environment.GetEnvironmentVariable("DINGTALK_DIRECTORY");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new ApiResult<T> { message = "通讯录文件不存在，请设置DINGTALK_DIRECTORY" };
            }
            var company = JsonSerializer.Deserialize<Company>(File.ReadAllText(file));
            if (string.IsNullOrEmpty(appkey) || company.appkey != appkey || company.secret != secret)
            {
                return new ApiResult<T> { message = "appkey或secret无效" };
            }
            return answer(company);
        }
        private static ApiResult<T> Ok<T>(T data)
        {
            return new ApiResult<T> { success = true, code = "0", data = data };
        }
        private static List<Department> Below(List<Department> all, string id, bool fetchChild)
        {
            return all.Where(a => a.parentid == id)
                .SelectMany(a => fetchChild ? Below(all, a.id, true).Prepend(a) : new[] { a }).ToList();
        }
        private ApiResult<List<User>> Members(string deptId, int size, int offset, Func<User, User> select)
        {
            return Ask(c => Ok(c.users.Where(u => u.department.Contains(deptId)).Skip(offset).Take(size).Select(select).ToList()));
        }

        public ApiResult<Department> DepartmentGet(string id)
        {
            return Ask(c => c.departments.Find(a => a.id == id) is Department dept ? Ok(dept)
                : new ApiResult<Department> { message = "部门不存在" });
        }
        /// <summary>The departments directly under id, or with fetchChild every department below it.</summary>
        public ApiResult<List<Department>> DepartmentList(string id, bool fetchChild)
        {
            return Ask(c => Ok(Below(c.departments, id, fetchChild)));
        }
        /// <summary>The department's members in file order, skipping offset, at most size.</summary>
        public ApiResult<List<User>> GetDeptMemberList(string deptId, int size, int offset, string order)
        {
            return Members(deptId, size, offset, u => u);
        }
        public ApiResult<List<User>> GetDeptMemberListSimple(string deptId, int size, int offset, string order)
        {
            return Members(deptId, size, offset, u => new User { userid = u.userid, name = u.name });
        }
        public ApiResult<User> GetUser(string userid)
        {
            return Ask(c => c.users.Find(u => u.userid == userid) is User user ? Ok(user)
                : new ApiResult<User> { code = "60121", message = "找不到该用户" });
        }
        public ApiResult<User> GetAuthUserByCode(string code)
        {
            return Ask(c => c.codes.TryGetValue(code, out var userid) ? Ok(new User { userid = userid })
                : new ApiResult<User> { message = "不存在的临时授权码" });
        }
    }
}
