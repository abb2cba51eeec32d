/*
 * Builds a plug-in DTO from a posted form: it reads the plug-in name and two optional ids, then
 * turns each form field whose key starts with "plugIn_" into one named property value. A form
 * without a plug-in name binds to null.
 */
namespace Continua.Web.PlugIn
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Web.Mvc;
    using Continua.Plugins.DTO;

    public class PlugInDTOModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            Guid plugInId;
            // A missing or malformed id becomes Guid.Empty instead of failing the binding.
            if (!Guid.TryParse(controllerContext.RequestContext.HttpContext.Request.Form["plugInId"], out plugInId))
            {
                plugInId = Guid.Empty;
            }

            Guid stageEditId;
            if (!Guid.TryParse(controllerContext.RequestContext.HttpContext.Request.Form["stageEditId"], out stageEditId))
            {
                stageEditId = Guid.Empty;
            }

            string plugInName = controllerContext.RequestContext.HttpContext.Request.Form["plugIn"];
            // Property values are read through the unvalidated request, so request validation is
            // not applied to them, while keys still come from the normal form.
            var unvalidated = System.Web.Helpers.Validation.Unvalidated(controllerContext.RequestContext.HttpContext.Request);

            if (String.IsNullOrEmpty(plugInName))
            {
                return null;
            }

            var pluginDTO =
                (from string key in controllerContext.RequestContext.HttpContext.Request.Form.Keys
                 where key.StartsWith("plugIn_")
                 select CreatePlugInPropertyDTO(key, unvalidated.Form)).ToArray();

            return new PlugInDTO(plugInName, pluginDTO)
                   {
                       Id = plugInId,
                       StageEditId = stageEditId
                   };
        }

        private static PlugInPropertyDTO CreatePlugInPropertyDTO(string key, NameValueCollection form)
        {
            var values = form.GetValues(key);
            values = values.Where(x => x != "__☼CheckBoxList☺Marker☼__").ToArray();
            // Removes the seven-character "plugIn_" prefix and any trailing brackets, so
            // "plugIn_Targets[]" gives "Targets".
            var propertyName = key.Substring(7).TrimEnd('[', ']');

            if (values.Length == 0)
            {
                return new PlugInPropertyDTO(propertyName, "");
            }

            // Several values are joined by newlines, so "a" and "b" give "a\nb".
            var valueString = values.Length == 1 ? values[0] : string.Join("\n", values);
            return new PlugInPropertyDTO(propertyName, valueString);
        }
    }
}
