/*
 * Serves the organisation's DingTalk contacts as JSON, using an app key and secret looked up per
 * wkey. contact builds a department tree from root department 1 and attaches member lists only to
 * departments whose ids are passed in depts; when dept is given, it returns that department's
 * members instead. departments and departmentusers return flat lists. Member lists are fetched in
 * pages of 100 by the same loop in departmentusers and JoinUserChildren, and JoinDeptChildren
 * walks the flat department list recursively to build nested children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Wlniao;
using Wlniao.Dingtalk;
using Wlniao.Dingtalk.Models;

namespace app.Controllers
{
    public class dingtalkController : Wlniao.KeyStore.KeyStoreController
    {
        [Route("dingtalk/contact")]
        public IActionResult contact()
        {
            List<object> list = new List<object>();
            string dept = GetRequest("dept");
            string depts = GetRequest("depts");
            string appkey = app.Business.Context.GetDingAppkey(wkey.wkey);
            string secret = app.Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            // With no dept the full tree is built; a dept of 1 matches neither branch, so the list
            // stays empty and the response reports failure.
            if (string.IsNullOrEmpty(dept))
            {
                var org = client.DepartmentGet("1");
                if (org.success)
                {
                    var idlist = depts.SplitBy();
                    var orgs = client.DepartmentList(org.data.id, true);
                    var userlist = new List<object>();
                    if (idlist.Contains(org.data.id))
                    {
                        userlist = JoinUserChildren(client, org.data.id);
                    }
                    list = JoinDeptChildren(client, orgs.data, org.data.id, idlist);
                    // For method tree the root wraps the whole hierarchy; otherwise the root is
                    // prepended as a sibling of its top-level departments, carrying only its own
                    // members.
                    if (method == "tree")
                    {
                        list = new List<object> { new { id = "1", name = org.data.name, children = list } };
                    }
                    else
                    {
                        list.Insert(0, new { id = "1", name = org.data.name, children = userlist });
                    }
                }
            }
            else if (dept != "1")
            {
                list = JoinUserChildren(client, dept);
            }
            // success is derived from the list being non-empty, so a failed DingTalk call and an
            // empty result give the same message.
            return Json(new
            {
                data = list,
                success = list.Count > 0,
                message = list.Count == 0 ? "钉钉未开通或配置无效，请管理人员检查配置是否正确" : ""
            });
        }
        [Route("dingtalk/departments")]
        public IActionResult departments()
        {
            List<object> list = new List<object>();
            string appkey = app.Business.Context.GetDingAppkey(wkey.wkey);
            string secret = app.Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            var orgs = client.DepartmentList("1", true);
            if (orgs.success && orgs.data != null)
            {
                // Successive OrderBy calls make the last key primary and, because LINQ sorting is
                // stable, earlier keys act as tie-breakers: departments named 其他 sort last, 其它
                // just before them, and each group is ordered by parentid.
                foreach (var org in orgs.data.OrderBy(a => a.parentid).OrderBy(a => a.name == "其它")
                    .OrderBy(a => a.name == "其他"))
                {
                    list.Add(new { id = org.id, name = org.name });
                }
            }
            return Json(list);
        }
        [Route("dingtalk/departmentusers")]
        public IActionResult departmentusers()
        {
            List<object> list = new List<object>();
            string dept = GetRequest("dept");
            string appkey = app.Business.Context.GetDingAppkey(wkey.wkey);
            string secret = app.Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            do
            {
                // len is the count expected if this page comes back full, so the loop continues
                // only while each page returns exactly 100. For 250 members, the pages give 100,
                // then 200, then 50 more, and 250 is below 300, so it stops. A failed call adds
                // nothing and stops the loop.
                int len = list.Count + 100;
                var users = client.GetDeptMemberListSimple(string.IsNullOrEmpty(dept) ? "1" : dept, 100, list.Count, "");
                if (users.success && users.data != null && users.data.Count > 0)
                {
                    foreach (var user in users.data)
                    {
                        list.Add(new { id = user.userid, name = user.name });
                    }
                }
                if (list.Count >= len)
                    continue;
                break;
            }
            while (list.Count % 100 == 0);
            return Json(list);
        }
        private List<object> JoinUserChildren(ClientContact client, string deptId)
        {
            List<object> list = new List<object>();
            do
            {
                // Same paging as departmentusers; user ids get a userid_ prefix and type leaf so
                // they are told apart from department ids in the tree.
                int len = list.Count + 100;
                var users = client.GetDeptMemberList(deptId, 100, list.Count, "");
                if (users.success && users.data != null && users.data.Count > 0)
                {
                    foreach (var user in users.data)
                    {
                        list.Add(new { id = "userid_" + user.userid, name = user.name, type = "leaf" });
                    }
                }
                if (list.Count >= len)
                    continue;
                break;
            }
            while (list.Count % 100 == 0);
            return list;
        }
        /// <summary>
        /// Collects departments whose parentid equals parent and recurses into each, so nesting
        /// follows the department hierarchy and list is scanned once per call.
        /// </summary>
        private List<object> JoinDeptChildren(ClientContact client, List<Department> list, string parent, string[] ids)
        {
            var ulist = new List<object>();
            if (list != null)
            {
                foreach (var child in list.Where(a => a.parentid == parent))
                {
                    var c = JoinDeptChildren(client, list, child.id, ids);
                    // Selected departments list their sub-departments first, then their members.
                    if (ids.Contains(child.id))
                    {
                        c = c.Concat(JoinUserChildren(client, child.id)).ToList<object>();
                        ulist.Add(new { id = child.id, name = child.name, children = c });
                    }
                    else
                    {
                        ulist.Add(new { id = child.id, name = child.name, children = c });
                    }
                }
            }
            return ulist;
        }
    }
}
