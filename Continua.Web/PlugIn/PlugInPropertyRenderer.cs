using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Utils;
using Newtonsoft.Json;
using static System.String;
using static System.Web.HttpUtility;

namespace Continua.Web.PlugIn
{
	public class PlugInPropertyRenderer : IView
	{
		private readonly PlugInDescription _description;
		private readonly PlugInDTO _plugIn;
		private readonly IList<PermissionDTO> _permissions;
		private readonly bool _prefixElementNameWithPlugInName;

		private readonly TimeZoneOffsetInfo _timeZoneOffsetInfo;
		private List<Rule> _rules;
		private readonly List<string> _scripts;

		public bool RenderName { get; set; }
		public bool RenderEnabled { get; set; }
		public bool RenderTabsView { get; set; }
		public bool RenderComments { get; set; }
		public bool WrapCategoryProperties { get; set; }
		public bool IgnoreProtection { get; set; }

		public PlugInPropertyRenderer(TimeZoneOffsetInfo timeZoneOffsetInfo, PlugInDescription description)
			: this(timeZoneOffsetInfo, description, null, null)
		{
		}

		public PlugInPropertyRenderer(TimeZoneOffsetInfo timeZoneOffsetInfo, PlugInDescription description, PlugInDTO plugIn, IList<PermissionDTO> permissions, bool includePlugInNameInElementName = false)
		{
			_timeZoneOffsetInfo = timeZoneOffsetInfo;
			_description = description;
			_plugIn = plugIn;
			_permissions = permissions;
			_scripts = new List<string>();
			_prefixElementNameWithPlugInName = includePlugInNameInElementName;
		}

		public RenderStyle Style { get; set; }

		public HtmlString Render()
		{
			return new HtmlString(RenderToString());
		}

		public void Render(ViewContext viewContext, TextWriter writer)
		{
			writer.Write(RenderToString());
		}

		#region Helpers

		private HtmlString CreateRulesJson()
		{
			return Helpers.ToJson(_rules);
		}

		private string GetScripts()
		{
			return Join("\n", _scripts);
		}

		private string GetContainerNameForPlugInProperty(string propertyName)
		{
			propertyName = HtmlAttributeEncode(propertyName);
			return _prefixElementNameWithPlugInName ? "plugInContainer_" + _description?.Name + "_" + propertyName : "plugInContainer_" + propertyName;
		}

		private string GetElementNameForPlugInProperty(string propertyName)
		{
			return _prefixElementNameWithPlugInName ? "plugIn_" + _description?.Name + "_" + propertyName : "plugIn_" + propertyName;
		}

		#endregion

		public string RenderToString()
		{
		    StringBuilder result = new StringBuilder();

			string rendererId = Continua.Shared.Utils.Random.GetRandomString(12);
		    if (RenderComments)
		    {
		        _description.Properties.Add(
		            new PlugInPropertyDescription(
		                name: "Comments",
		                description: "",
		                groupName: "Comments",
		                toolTip: "The comment text is displayed as a tool tip when hovering over a note icon next to the action name in stages editor",
		                defaultValue: "",
		                type: PlugInPropertyType.Text,
		                order: 0,
                        category: "Comments",
		                readOnly: false,
		                precision: null,
		                step: null,
		                valueOptions: null,
		                maxLength: 1024, 
		                customValidationType: default(PluginValidationType), 
		                textareaRows: 10)
		            );
		        _description.GroupOrder.Add(new PlugInGroupOrder("Comments", 999));
		    }

			if (!_description.Properties.Any())
			{
				if (RenderTabsView)
				{
					RenderOnlyNameTabs(result);
				}

				return result.ToString();
			}

			_rules = new List<Rule>();
			
			var groupedCategories = _description.Properties.OrderBy(x => x.Order).GroupBy(x => x.Category);

			if (RenderTabsView)
			{
				RenderTabs(result, rendererId);
			}
			else
			{
				if (Style == RenderStyle.Table)
				{
					result.Append("<div class=\"generated\">");
				}

				foreach (var category in groupedCategories)
				{
					var categoryDescriptor = _description.CategoryDescriptions.FirstOrDefault(c => c.CategoryName.Equals(category.Key, StringComparison.OrdinalIgnoreCase));
					var categoryDescription = categoryDescriptor?.CategoryDescription;
					RenderCategory(result, category, categoryDescription, rendererId);
				}

				if (Style == RenderStyle.Table)
				{
					result.Append("</div>");
				}
			}

			if (!string.IsNullOrEmpty(_description.HelpUrl))
			{
				result.Append("<input id=\"helpUrl\" type=\"hidden\" value=\"" + HtmlAttributeEncode(_description.HelpUrl) + "\"/>");
			}

			result.Append("<script id=\"rules\">");

			result.AppendFormat("var visibilityRules_{0} = {1};", rendererId, CreateRulesJson());
			result.Append("var nameValuePairSelectionData_" + rendererId + " = {};");
			result.Append(GetScripts());
			result.Append("initPlugInFields('" + rendererId + "', visibilityRules_" + rendererId + ", nameValuePairSelectionData_" + rendererId + ");");

			foreach (var description in _description.Properties)
			{
				if (description.Type == PlugInPropertyType.CodeArea ||
				    description.Type == PlugInPropertyType.LabelTime) continue;

				var name = GetElementNameForPlugInProperty(description.PropertyName);
				name = JavaScriptStringEncode(name).Replace(".", "\\\\.");

				var field = HtmlEncode(description.Name.Replace("\n", " "));

				var rules = string.Empty;
				if (!string.IsNullOrEmpty(description.CustomValidationRegex))
				{
					var regex = JavaScriptStringEncode(description.CustomValidationRegex);
					var message = HtmlEncode(description.CustomValidationMessage);
					var regexValidationMessage = JavaScriptStringEncode(field + message);
					rules += "$(\"#" + name + "\").rules(\"add\", { regex: \"" + regex + "\", messages : { regex : \"" + regexValidationMessage + "\" }});";
				}
				if (description.MaxLength > 0 && description.Type != PlugInPropertyType.SelectorMultiple && description.Type != PlugInPropertyType.Selector)
				{
					var message = JavaScriptStringEncode($"{field} has a max length of {description.MaxLength}");
					rules += $"$(\"#{name}\").rules(\"add\", {{ maxlength: \"{description.MaxLength}\", messages : {{ maxlength : \"{message}\" }}}});";
				}
				if (!string.IsNullOrEmpty(rules))
				{
					rules = "$(\"#" + name + "\").rules(\"remove\");" + rules;
					result.Append(rules);
				}
			}

			result.Append("</script>");
			return result.ToString();
		}

		private void RenderOnlyNameTabs(StringBuilder result)
		{
			result.Append("<div class=\"tabs\">");

			result.Append("<div class=\"buttons buttons-left\">");
			result.Append("<ul>");
			var buttonHtml = $"<li class=\"active\"><a href=\"#\">{HtmlEncode(_description.Name)}</a></li>";
			result.Append(buttonHtml);
			result.Append("</ul>");
			result.Append("</div>");

			result.Append("<div class=\"pages\">");

			result.Append("<div class=\"page active\"><div class=\"fields\"><div class=\"generated\">");
			{
				RenderActionName(result);

				if (RenderEnabled)
				{
					RenderActionEnabled(result);
				}
			}
			result.Append("</div></div></div>");

			result.Append("</div></div>");

		}

		private static void RenderActionEnabled(StringBuilder result)
		{
			result.Append("<div class=\"form-group\"><div class=\"left-column-offset right-column\"><div class=\"checkbox\">");
			result.Append("<label><input type=\"checkbox\" name=\"checkboxEnabled\"/> Enabled</label>");
			result.Append("</div></div></div>");
		}

		private static void RenderActionName(StringBuilder result)
		{
			result.Append("<div class=\"form-group\">");
			result.Append("<label for=\"textName\" class=\"left-column control-label\">Name</label>");
			result.Append("<div class=\"right-column\">");
			result.Append("<input type=\"search\" name=\"textName\" class=\"continua-form-control continua-input-small\" autocomplete=\"off\"/>");
			result.Append("</div></div>");
		}

		private void RenderTabs(StringBuilder result, string rendererId)
		{
			var defaultTabName = IsNullOrEmpty(_description.DefaultTabName)
				? _description.Name
				: _description.DefaultTabName;
			var groups = _description.Properties.OrderBy(x => x.Group).Select(x => x.Group).Distinct().ToList();

			if (!groups.Contains(defaultTabName))
			{
				groups.Add(defaultTabName);
			}

			foreach (var missingGroup in groups.Where(group => !_description.GroupOrder.Any(groupOrder => groupOrder.GroupName == group)))
			{
				var groupOrderNumber = missingGroup == _description.Name ? 0 : 1;
				_description.GroupOrder.Add(new PlugInGroupOrder(missingGroup, groupOrderNumber));
			}

			var sortedGroups = _description.GroupOrder.OrderBy(x => x.GroupOrder).Select(x => x.GroupName).ToList();

			if (sortedGroups.Count() > 1)
			{
				groups = sortedGroups;
			}

			result.Append("<div class=\"tabs\">");

			RenderTabButtons(result, groups);

			result.Append("<div class=\"pages\">");

			foreach (var group in groups)
			{
				var groupedCategories = _description.Properties.Where(x => x.Group == group).OrderBy(x => x.Order).GroupBy(x => x.Category);

				if (groups.First() == group)
				{
					result.Append("<div class=\"page active\"><div class=\"fields\"><div class=\"generated\">");

					if (RenderName)
					{
						RenderActionName(result);
					}

					if (RenderEnabled)
					{
						RenderActionEnabled(result);
					}
				}
				else
				{
					result.Append("<div class=\"page\"><div class=\"fields\"><div class=\"generated\">");
				}

				foreach (var category in groupedCategories)
				{
					var categoryDescriptor = _description.CategoryDescriptions.FirstOrDefault(c =>
						c.CategoryName.Equals(category.Key, StringComparison.OrdinalIgnoreCase));
					var categoryDescription = categoryDescriptor?.CategoryDescription;
					RenderCategory(result, category, categoryDescription, rendererId);
				}

				result.Append("</div></div></div>");
			}
			result.Append("</div></div>");

		}

		private void RenderTabButtons(StringBuilder result, IEnumerable<string> groups)
		{
			result.Append("<div class=\"buttons buttons-left\">");
			result.Append("<ul>");
			foreach (var tabGroup in groups)
			{
				var group = tabGroup;
				var activeClass = "";
				if (groups.First() == group)
				{
					activeClass = "active";
				}
				if (IsNullOrEmpty(group))
				{
					group = _description.Name;
				}
				var buttonHtml = $"<li class=\"{activeClass}\"><a href=\"#\">{HtmlEncode(group)}</a></li>";
				result.Append(buttonHtml);
			}
			result.Append("</ul>");
			result.Append("</div>");
		}

		private void RenderCategory(StringBuilder buffer, IGrouping<string, PlugInPropertyDescription> category, string categoryDescription, string rendererId)
		{
			if (!IsNullOrWhiteSpace(categoryDescription))
			{
				buffer.AppendFormat("<div class=\"form-group\"><div class=\"full-width-column categoryDescription\">{0}</div></div>", HtmlEncode(categoryDescription));
			}

			if (Style == RenderStyle.Table && !IsNullOrEmpty(category.Key))
			{
				buffer.AppendFormat("<h4 class=\"categoryHeader\">{0}</h4>", HtmlEncode(category.Key));
			}

			if (WrapCategoryProperties)
			{
			    buffer.Append("<div class=\"group\">");
			}

            foreach (var property in category.OrderBy(x => x.Order))
			{
				RenderProperty(buffer, property, rendererId);
			}

            if (WrapCategoryProperties)
            {
                buffer.Append("</div>");
            }
		}

		private void RenderProperty(StringBuilder buffer, PlugInPropertyDescription property, string rendererId)
		{
			var elementContainer = GetContainerNameForPlugInProperty(property.PropertyName);
			var elementName = GetElementNameForPlugInProperty(property.PropertyName);

			var propertyClass = property.Type == PlugInPropertyType.HiddenValue ? " hidden" : Empty;
			var hasRules = property.VisibilityRules != null && property.VisibilityRules.Count > 0;
			var ruleClass = hasRules ? (property.VisibilityRuleEvaluationType == PlugInPropertyRuleEvaluationType.All ? " visibilityRulesAnd" : " visibilityRulesOr") : Empty;
			buffer.AppendFormat("<{0} id=\"{1}\" class=\"property{2}{3}\"", "div", elementContainer, propertyClass, ruleClass);
			if (hasRules)
			{
				//Set hide to default for properties with visibility rules.
				buffer.Append(" style=\"display: none;\"");

				foreach (var rule in property.VisibilityRules)
				{
					_rules.Add(new Rule { OnChangeElement = GetElementNameForPlugInProperty(rule.Name), Element = elementContainer, Operator = rule.Operator, Value = rule.Value, UseTag = rule.UseTag, Type = RuleType.Visibility });
				}
			}

			if (property.ConditionalValueRules != null && property.ConditionalValueRules.Count > 0)
			{
				foreach (var rule in property.ConditionalValueRules)
				{
					_rules.Add(new Rule { OnChangeElement = GetElementNameForPlugInProperty(rule.ConditionFieldName), Element = elementContainer, Operator = rule.ConditionOperator, Value = rule.ConditionValue, UseTag = rule.UseTag, ElementIfTrue = GetElementNameForPlugInProperty(rule.FieldIfTrue), ElementIfFalse = GetElementNameForPlugInProperty(rule.FieldIfFalse), ValueIfTrue = rule.ValueIfTrue, ValueIfFalse = rule.ValueIfFalse, ResultJSFunction = rule.ResultJSFunction, Type = RuleType.ConditionalValue });
				}
			}

			if (property.DisabledRules != null && property.DisabledRules.Count > 0)
			{
				foreach (var rule in property.DisabledRules)
				{
					_rules.Add(new Rule { OnChangeElement = GetElementNameForPlugInProperty(rule.Name), Element = elementContainer, Operator = rule.Operator, Value = rule.Value, UseTag = rule.UseTag, SetValue = rule.SetDisabledValue, Type = RuleType.Disabled });
				}
			}

			if (property.ConditionalDefaultRules != null && property.ConditionalDefaultRules.Count > 0)
			{
				foreach (var rule in property.ConditionalDefaultRules)
				{
					_rules.Add(new Rule { OnChangeElement = GetElementNameForPlugInProperty(rule.ConditionFieldName), Element = elementContainer, Operator = rule.ConditionOperator, Values = rule.ConditionValues, Defaults = rule.DefaultValues, UseTag = rule.UseTag, Type = RuleType.ConditionalDefault });
				}
			}

			buffer.Append(">");

			string value = null;
			if (_plugIn != null)
			{
				var propertyDTO = _plugIn.Properties.FirstOrDefault(x => String.Equals(x.Name, property.PropertyName, StringComparison.OrdinalIgnoreCase));
				if (propertyDTO != null)
				{
					value = propertyDTO.Value;
				}
			}
			
			bool hasRights = IsNullOrWhiteSpace(property.PermissionsRequired) || (_permissions != null && (_permissions.Any(p => p.IsAdmin) || _permissions.Any(x => x.Matches(property.PermissionsRequired))));

			PropertyRenderer renderer = new PropertyRenderer(_timeZoneOffsetInfo);
			renderer.Render(buffer, Style, property, elementName, value, property.Default, IgnoreProtection, hasRights, _scripts, rendererId);

			buffer.AppendFormat("</{0}>", "div");
		}
		
		#region Inner types

		[Serializable]
		private class Rule
		{
			public string OnChangeElement;
			public string Element;
			public PlugInRuleOperator Operator;
			public string Value;
			public string[] Values;
			public string[] Defaults;
			public string ElementIfTrue;
			public string ElementIfFalse;
			public string ValueIfTrue;
			public string ValueIfFalse;
			public string ResultJSFunction;
			public string SetValue;
			public bool UseTag;
			public RuleType Type;
		}

		#endregion
	}
}
