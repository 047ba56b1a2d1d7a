namespace app.Controllers
{
    public class BaseController : Wlniao.KeyStore.KeyStoreController
    {
        /// <summary>The signed-in user's id, set by AuthController.</summary>
        protected string _sid = "";
        /// <summary>The running action's name.</summary>
        protected string _action = "";

        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            _action = filterContext.ActionDescriptor.RouteValues["action"];
            base.OnActionExecuting(filterContext);
        }
    }
}
