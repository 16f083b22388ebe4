/*
 * Hides every controller action from the API explorer, so it is left out of generated API
 * descriptions, except the ApiAuthenticate and LogOut actions of the TokenAuth controller, which
 * stay visible.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace quadavan.Web.Startup
{
    public class ActionHidingConvention : IActionModelConvention
    {
        public void Apply(ActionModel action)
        {
            action.ApiExplorer.IsVisible = false;
            if (action.Controller.ControllerName == "TokenAuth")
            {
                if (action.ActionName == "ApiAuthenticate")
                {
                    action.ApiExplorer.IsVisible = true;
                }
                else if (action.ActionName == "LogOut")
                {
                    action.ApiExplorer.IsVisible = true;
                }
            }
        }
    }
}
