/*
 * Turns plug-in property descriptions into HTML form markup, one Bootstrap-style form group per
 * property. The public Render call hands off to RenderFormGroup. That method builds the label and
 * the input markup, then chooses a wrapper layout from the property type and render style.
 * RenderInput switches on the property type to pick one of the specialised renderers. The
 * text-box, name-value list and name-value selection renderers all end up in RenderTextBox, the
 * only place that uses the stored time-zone offset. Name-value selection also adds JavaScript data
 * fragments to a caller-supplied script list, which the caller must emit with the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;
using Continua.Shared;
using Continua.Web;
using Newtonsoft.Json;
using Continua.Web.Utils;

namespace Continua.Web.PlugIn
{
    /// <summary>
    /// Holds no per-render state apart from the time-zone offset, so one instance can render any
    /// number of properties in turn.
    /// </summary>
    public class PropertyRenderer
    {
        /// <summary>
        /// Used only when Time and DateTime values are converted for the picker controls; Date
        /// values are converted without it.
        /// </summary>
        private readonly TimeZoneOffsetInfo _timeZoneOffsetInfo;

        public PropertyRenderer(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            _timeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        /// <summary>
        /// Appends the markup for one property to buffer. A null value means nothing is stored, and
        /// most renderers then fall back to defaultValue. scripts and rendererId are read only by
        /// the name-value selection path; rendererId keeps the data objects and CSS classes apart
        /// when several renderers share a page.
        /// </summary>
        public void Render(StringBuilder buffer, RenderStyle renderStyle, PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised, IList<string> scripts = null, string rendererId = null)
        {
            RenderFormGroup(property, buffer, renderStyle, elementName, value, defaultValue, ignoreProtection, authorised, scripts, rendererId);
        }

        /// <summary>
        /// The label and the input are built first, and the wrapper is then chosen from an ordered
        /// chain, so the first matching condition wins. SpecialTextBox goes into a hidden div
        /// before FullWidth is checked.
        /// </summary>
        private void RenderFormGroup(PlugInPropertyDescription property, StringBuilder buffer, RenderStyle renderStyle, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised, IList<string> scripts, string rendererId)
        {
            string description;
            // RenderLabel also produces the description through its out parameter, so it must run
            // before RenderInput, which passes that description on to the text-box hint.
            var label = RenderLabel(renderStyle, property, elementName, out description);
            var input = RenderInput(renderStyle, property, elementName, value, defaultValue, ignoreProtection, authorised, scripts, rendererId, description);

            // Adds the class directly after "form-group" with its own leading space, e.g.
            // class="form-group wider-label".
            var wider = property.WiderLabel ? " wider-label" : string.Empty;

            if (property.Type == PlugInPropertyType.SpecialTextBox)
                buffer.AppendFormat("<div class=\"form-group{0}\"><div class=\"hidden\">{1}{2}</div></div>", wider, label, input);
            else if (property.FullWidth && renderStyle == RenderStyle.Table)
                buffer.AppendFormat("<div class=\"form-group{0}\"><div class=\"fullwidth\">{1}{2}</div></div>", wider, label, input);
            else if (property.Type == PlugInPropertyType.Boolean && renderStyle == RenderStyle.Table)
                buffer.AppendFormat("<div class=\"form-group{0}\"><div class=\"left-column-offset right-column\"><div class=\"checkbox\">{1}{2}</div></div></div>", wider, input, RenderHintText(description, false, null));
            else if (property.Type == PlugInPropertyType.Boolean)
                buffer.AppendFormat("<div class=\"form-group{0}\"><div class=\"checkbox\">{1}{2}</div></div>", wider, input, RenderHintText(description, false, null));
            else if (property.Type == PlugInPropertyType.MultipleSelection && renderStyle == RenderStyle.Table)
                buffer.AppendFormat("<div class=\"form-group{0}\">{1}<div class=\"right-column\"><div class=\"inline-checkbox\">{2}</div>{3}</div></div>", wider, label, input, RenderHintText(description, false, null));
            else if (property.Type == PlugInPropertyType.MultipleSelection)
                buffer.AppendFormat("<div class=\"form-group{0}\">{1}<div class=\"inline-checkbox\">{2}</div>{3}</div>", wider, label, input, RenderHintText(description, false, null));
            else
            {
                // Every other type uses label then input. Where a hint is wanted, the input
                // renderers append it themselves.
                buffer.AppendFormat("<div class=\"form-group{0}\">{1}{2}</div>", wider, label, input);
            }
        }

        /// <summary>
        /// Dispatches on property.Type and returns the markup for the input part only. In Table
        /// style, most inputs are wrapped in a right-column div, so they line up beside a
        /// left-column label.
        /// </summary>
        private string RenderInput(RenderStyle renderStyle, PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised, IList<string> scripts, string rendererId, string description)
        {
            // Boolean and MultipleSelection skip this wrapper because RenderFormGroup already
            // provides their column divs.
            var tableFormat = renderStyle == RenderStyle.Table ? "<div class=\"right-column\">{0}</div>" : "{0}";

            var input = new StringBuilder(string.Empty);

            string nameValueInput;

            // All the plain text-like types share RenderTextBox, which tells them apart again by
            // Type: password and hidden input types, date and time pickers, and numeric classes.
            switch (property.Type)
            {
                case PlugInPropertyType.GeneralTextBox:
                case PlugInPropertyType.Text:
                case PlugInPropertyType.Password:
                case PlugInPropertyType.Integer:
                case PlugInPropertyType.DateTime:
                case PlugInPropertyType.Date:
                case PlugInPropertyType.Time:
                case PlugInPropertyType.SpecialTextBox:
                    input.AppendFormat(tableFormat, RenderTextBox(property, elementName, value, defaultValue, string.Empty, ignoreProtection, authorised, description));
                    break;

                case PlugInPropertyType.Boolean:
                    input.Append(RenderBoolean(property, elementName, value, defaultValue, ignoreProtection, authorised));
                    break;

                case PlugInPropertyType.TextArea:
                    input.AppendFormat(tableFormat, RenderTextArea(property, elementName, value, defaultValue, authorised));
                    break;

                case PlugInPropertyType.DropdownList:
                    {
                        input.AppendFormat(tableFormat, RenderSelection(property, elementName, value, defaultValue, ignoreProtection, authorised));
                        break;
                    }
                case (PlugInPropertyType.RadioButtons):
                    {
                        input.AppendFormat(tableFormat, RenderRadioButtons(property, elementName, value, defaultValue, ignoreProtection, authorised));
                        break;
                    }

                case PlugInPropertyType.MultipleSelection:
                    input.Append(RenderMultipleSelection(property, elementName, value, defaultValue, authorised));
                    break;
                case PlugInPropertyType.TimeSpan:
                    input.AppendFormat(tableFormat, RenderTimeSpan(property, elementName, value, defaultValue, authorised));
                    break;

                // The single-value test here is the same one RenderLabel uses, so the label's
                // alternative name and description apply exactly when a text box replaces the
                // selection table. The test holds with no options at all, or when the flag is set
                // and fewer than two options have a non-empty Id.
                case PlugInPropertyType.NameValuePairSelection:
                    {
                        if (property.ValueOptions == null || property.UseTextBoxForSingleValueOption && property.ValueOptions.Count(x => !string.IsNullOrEmpty(x.Id)) < 2)
                        {
                            nameValueInput = RenderTextBox(property, elementName, value, defaultValue, string.Empty, ignoreProtection, authorised, description);
                        }
                        else
                        {
                            nameValueInput = RenderNameValuePairSelection(property, elementName, value, defaultValue, ignoreProtection, authorised, scripts, rendererId);
                        }
                        input.AppendFormat(tableFormat, nameValueInput);
                        break;
                    }

                case PlugInPropertyType.NameValuePairList:
                    // A name-value list stored as a JSON array is first reduced to the one value
                    // that the text box can show.
                    if (property.ValueOptions == null || property.UseTextBoxForSingleValueOption && property.ValueOptions.Count(x => !string.IsNullOrEmpty(x.Id)) < 2)
                    {
                        // single value json maybe converted
                        value = ConvertNameValuePairListValue(property, value);
                        nameValueInput = RenderTextBox(property, elementName, value, defaultValue, string.Empty, ignoreProtection, authorised, description);
                    }
                    else
                    {
                        nameValueInput = RenderNameValuePairList(property, elementName, value, defaultValue, ignoreProtection, authorised, rendererId);
                    }
                    input.AppendFormat(tableFormat, nameValueInput);
                    break;

                // Any property type with no case above fails the whole render, rather than
                // producing markup with a missing input.
                default:
                    throw new ApplicationException(string.Format(CultureInfo.CurrentCulture, "No renderers have been created for the plugin property type of '{0:g}'.", property.Type));
            }
            return input.ToString();
        }
        
        /// <summary>
        /// Reduces a stored name-value list to a single string for the text-box form. A null value
        /// stays null, so RenderTextBox can still fall back to the default.
        /// </summary>
        private static string ConvertNameValuePairListValue(PlugInPropertyDescription property, string value)
        {
            if (value == null)
                return value;

            // Only a value that starts with '[' and ends with ']' is treated as a JSON list;
            // anything else is passed through unchanged.
            if (!value.StartsWith("[") || !value.EndsWith("]"))
                return value;

            var details = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(value);
            // With no options, the first pair's value is taken. An empty list yields a default
            // pair whose Value is null, which becomes an empty string.
            if (property.ValueOptions == null)
            {
                value = details.FirstOrDefault().Value ?? string.Empty;
            }
            else
            {
                // Otherwise the key looked up is the first option with a non-empty Id,
                // attribute-encoded, matching the way RenderNameValuePairList encodes keys. If
                // there is no such option, or no pair has that key, the result is empty.
                var valueOption = property.ValueOptions.FirstOrDefault(x => !string.IsNullOrEmpty(x.Id));
                var id = HttpUtility.HtmlAttributeEncode(valueOption?.Id ?? string.Empty);
                value = !string.IsNullOrEmpty(id) ? details.FirstOrDefault(kvp => kvp.Key == id).Value ?? string.Empty : string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Builds a single input element, preceded by its icon links and followed by the lock
        /// warning and hint. The pair renderers reuse it for each value cell with their own element
        /// name and extra class. For several types it also writes back to the passed description
        /// object, as the blocks below show.
        /// </summary>
        private string RenderTextBox(PlugInPropertyDescription property, string elementName, string value, string defaultValue, string additionalClasses, bool ignoreProtection, bool authorised, string description = null)
        {
            var element = new StringBuilder(string.Empty);
            var password = false;
            var datePicker = string.Empty;
            // Password becomes type="password" and SpecialTextBox becomes type="hidden"; every
            // other type, including Integer and the date types, is a plain text input.
            var type = property.Type == PlugInPropertyType.Password ? "password" : (property.Type == PlugInPropertyType.SpecialTextBox ? "hidden" : "text");
            // The Date, Time, DateTime and Integer blocks set Expandable and UseFileSpecs to false
            // on the shared property object itself. Later reads of those flags on the same object,
            // in this call or any later one, see false.
            if (property.Type == PlugInPropertyType.Date)
            {
                datePicker = " datepicker";
                property.Expandable = false;
                property.UseFileSpecs = false;
                value = DatePickerUtils.ConvertToDateString(value);
            } 

            // Time and DateTime conversions take the stored time-zone offset, so the picker shows
            // the value shifted for the viewer; Date does not.
            if (property.Type == PlugInPropertyType.Time)
            {
                datePicker = " timepicker";
                property.Expandable = false;
                property.UseFileSpecs = false;
                value = DatePickerUtils.ConvertToTimeString(_timeZoneOffsetInfo, value);
            }
            
            if (property.Type == PlugInPropertyType.DateTime)
            {
                datePicker = " datetimepicker";
                property.Expandable = false;
                property.UseFileSpecs = false;
                value = DatePickerUtils.ConvertToDateTimeString(_timeZoneOffsetInfo, value);
            }

            // The field name datePicker carries whatever extra class the type needs, so Integer
            // gets the numeric class through it.
            if (property.Type == PlugInPropertyType.Integer)
            {
                datePicker = " numeric";
                property.Expandable = false;
                property.UseFileSpecs = false;
            }

            // Password sets the local flag used in the protection test and in the later icon,
            // value and autocomplete steps.
            if (property.Type == PlugInPropertyType.Password)
            {
                password = true;
                property.UseFileSpecs = false; // Stop it using the PasswordDetialsCollector and its file specs.
            }

            // In C#, | binds tighter than &&, so this reads as authorised && !ignoreProtection &&
            // (Protected is set | password). An authorised password field is therefore protected
            // even when no Protected text is given.
            var protect = authorised && !ignoreProtection && !string.IsNullOrEmpty(property.Protected) | password;
            // display means the field is locked and already holds a value. The lock link is shown
            // and the input is disabled. A protected field with no stored value gets a hidden lock
            // link and stays editable.
            var display = protect && value != null;
            // The default is applied only after display has been worked out, so a default value
            // never counts as a stored value that locks the field.
            if (value == null)
                value = defaultValue;

            var additionalClasses2 = string.IsNullOrWhiteSpace(additionalClasses) ? string.Empty : string.Format("{0} ", additionalClasses);

            // Counts the icons placed before the input: lock, expandable help, hover help,
            // password eye and file browser. Example: a protected password with hover text gives 1
            // + 1 + 1 = 3, which becomes the class extraIconSpace3.
            int numberOfIcons = protect ? 1 : 0;
            // A hidden SpecialTextBox gets no icons, so its count stays at the protection value
            // only.
            if (property.Type != PlugInPropertyType.SpecialTextBox)
            {
                if (protect)
                    element.Append(RenderProtectedLink(display));

                if (property.Expandable)
                {
                    // For passwords, the expandable tooltip adds a note because auto-completion
                    // needs the plain text.
                    string patternMessage = (property.Type == PlugInPropertyType.Password) ? "You will need to show the password to enable expression auto-completion" : null;
                    element.Append(RenderExpandableHelp(property.Patternable, patternMessage));
                    numberOfIcons++;
                }

                // For NameValuePairSelection, GetHoverInformation returns null, so text boxes
                // inside selection rows never add their own help icon.
                var hover = GetHoverInformation(property, authorised);
                if (!string.IsNullOrEmpty(hover))
                {
                    element.Append(RenderNonExpandableHelp(hover));
                    numberOfIcons++;
                }

                if (property.Type == PlugInPropertyType.Password)
                {
                    // The show-password eye is visible only when the field is not locked with a
                    // value, which is the opposite of the lock link.
                    element.Append(RenderPasswordViewLink(!display));
                    // When the form has no real username field, a throwaway username input with a
                    // random id is emitted so the browser has a username to pair with the
                    // new-password field.
                    if (!property.HasAssociatedUserNameField)
                    {
                        // Add dummy username only for password field with no associated username field
                        element.Append("<input type=\"text\" id=\"dummyusernameforautofill-" + GuidExtensions.ToQuarterString(Guid.NewGuid()) + "\" class=\"dummyusernameforautofill\" autocomplete=\"username\" tabindex=\"-1\" />");
                    }
                    numberOfIcons++;
                }

                // Adds a browse icon whose data attributes name the file pattern and the target
                // input. The repo-select class marks the input itself.
                if (property.UseFileSpecs)
                {
                    string fileSpec = property.FileSpecs;
                    // A spec with no regex metacharacters is unchanged by Regex.Escape and is
                    // described as literal text. Example: "build" stays "build", but "*.cs"
                    // escapes to "\*\.cs" and is described as a regular expression.
                    string pattern = fileSpec == Regex.Escape(fileSpec) ? "the text '" + fileSpec + "'" : "the regular expression '" + fileSpec + "'";
                    element.AppendFormat("<span class=\"{0}\" data-filespec=\"{1}\" data-target-input=\"{2}\" title=\"Browse files in the latest updated changeset of each your repositories with extensions matching {3}\">...</span>", "usefilespec icon-repo-select", fileSpec, elementName, pattern);
                    additionalClasses2 += "repo-select ";
                    numberOfIcons++;
                }
            }

            element.AppendFormat("<input type=\"{0}\" name=\"{1}\" id=\"{1}\" ", type, elementName);

            // maxlength is emitted only for positive lengths; zero or negative means no limit.
            if (property.MaxLength > 0)
                element.AppendFormat("maxlength=\"{0}\" ", property.MaxLength);

            var additionalInputSizeClasses = property.UseSmallInputBox ? "continua-input-number-small " : "continua-input-small ";
            // Identifying, identifying-URL and reset-requiring fields pass true into
            // GetValidationClasses' isIdentifying parameter and get the identifying class.
            bool overridePrettyValidation = property.IsIdentifying || property.IsIdentifyingUrl || property.RequiresReset;
            // The class list is built up in order: the caller's classes, file-spec class, base
            // control class, size class, autocomplete, username marker, validation classes and
            // picker or numeric class. Example: a required Date field gives "continua-form-control
            // continua-input-small  required  datepicker".
            additionalClasses2 += string.Format("{0}{1}{2}{3}{4}{5}",
                "continua-form-control ",
                additionalInputSizeClasses,
                property.Expandable ? "autocomplete " : string.Empty,
                property.IsUserNameField ? "isUserNameField " : string.Empty,
                GetValidationClasses(property.Validation, property.IsRequired, overridePrettyValidation, numberOfIcons),
                datePicker);
            if (!string.IsNullOrEmpty(additionalClasses2))
                element.AppendFormat("class=\"{0}\" ", additionalClasses2);

            // "placeholder" value can't be blank
            if (!string.IsNullOrEmpty(property.PlaceHolderText))
                element.AppendFormat("placeholder=\"{0}\" ", HttpUtility.HtmlAttributeEncode(property.PlaceHolderText));

            // valueToDisplay is already attribute-encoded, and it is reused unchanged for the
            // title attribute below.
            var valueToDisplay = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                // A password's real value is never written to the page; any non-empty value shows
                // as ten asterisks.
                valueToDisplay = property.Type == PlugInPropertyType.Password ? "**********" : HttpUtility.HtmlAttributeEncode(value);
                element.AppendFormat("value=\"{0}\" ", valueToDisplay);
            }

            // new-password stops the browser from filling in stored credentials; username fields
            // are marked for autofill instead.
            if (property.Type == PlugInPropertyType.Password)
                element.Append("autocomplete=\"new-password\" ");
            else if (property.IsUserNameField)
                element.Append("autocomplete=\"username\" ");

            // Unauthorised users and locked fields get a disabled input. Disabled inputs are not
            // submitted with the form, so their values do not post back.
            if (!authorised || display) //Self-closing tag for legacy & requirement
            {
                element.Append("disabled=\"disabled\" style=\"display: inline;\"");

                if (property.Type != PlugInPropertyType.Password && !string.IsNullOrEmpty(valueToDisplay))
                    element.Append(" title=\"" + valueToDisplay + "\"");
            }
            else
            {
                // An editable input sits inline only when a help icon sits beside it.
                element.Append(InputDisplaysInline(property));
            }

            element.Append("/>");

            // The lock warning and hint are skipped for the hidden SpecialTextBox. The description
            // parameter is null when called from the pair rows, so rows get no hint.
            if (property.Type != PlugInPropertyType.SpecialTextBox)
            {
                if (display)
                    element.Append(RenderProtectedLinkValidation(property.Protected));

                if (!string.IsNullOrEmpty(description))
                    element.Append(RenderHintText(description));
            }
            
            return element.ToString();
        }

        /// <summary>
        /// Returns the tooltip text for the help icon, or null or empty when there is none. The
        /// result is inserted as raw HTML, which the warning span below relies on.
        /// </summary>
        private static string GetHoverInformation(PlugInPropertyDescription property, bool authorised)
        {
            // Selection tables show HoverInformation once, next to the table, so their rows are
            // kept from repeating it.
            if (property.Type == PlugInPropertyType.NameValuePairSelection)
            {
                return null;
            }

            var hover = property.HoverInformation;

            // Example: hover "Path to file." with PermissionsRequired "Edit" becomes "Path to
            // file. " followed by a warning icon and the sentence naming 'Edit'. With no hover
            // text, only the warning remains.
            if (!authorised && !string.IsNullOrEmpty(property.PermissionsRequired))
            {
                hover = string.IsNullOrEmpty(hover) ? string.Empty : hover.TrimEnd(' ', '.') + ". ";
                hover += "<span aria-hidden=\"true\" class=\"icon-warning warning continua-icon-normal\"></span> The permissions '" + property.PermissionsRequired + "' are required to edit this field.";
            }

            return hover;
        }

        /// <summary>
        /// Builds the label element and also outputs the description chosen for this property.
        /// RenderFormGroup and RenderTextBox use that description as the hint.
        /// </summary>
        private static string RenderLabel(RenderStyle renderStyle, PlugInPropertyDescription property, string elementName, out string description)
        {
            // The same single-value test as in RenderInput. It also holds for any property with
            // null ValueOptions, so the alternative name and description apply whenever they are
            // set on such a property.
            var isSingleValueTextBox = property.ValueOptions == null || (property.UseTextBoxForSingleValueOption && property.ValueOptions.Count(x => !string.IsNullOrEmpty(x.Id)) < 2);

            // The label text is HTML-encoded with newlines turned into line breaks; the title
            // attribute gets the attribute-encoded description.
            var name = HtmlEncodeWithLineBreaks(isSingleValueTextBox && !string.IsNullOrEmpty(property.NameForSingleValueOptionTextBox) ? property.NameForSingleValueOptionTextBox : property.Name);
            var cssclass = renderStyle == RenderStyle.Table ? "left-column control-label" : "control-label";
            description = isSingleValueTextBox && !string.IsNullOrEmpty(property.DescriptionForSingleValueOptionTextBox) ? property.DescriptionForSingleValueOptionTextBox : property.Description;
            var descForAttribute = HttpUtility.HtmlAttributeEncode(description);
            return "<label title=\"" + descForAttribute + "\" for=\"" + elementName + "\" class=\"" + cssclass + "\">" + name + "</label>";
        }

        /// <summary>
        /// Encodes each line separately and joins the lines with a break tag. Null is treated as
        /// empty. Example: "A\nB" becomes "A&lt;/br &gt;B".
        /// </summary>
        private static string HtmlEncodeWithLineBreaks(string text)
        {
            if (text == null)
            {
                text = "";
            }

            var lines = text.Split(new[] { '\n' });
            if (lines.Length == 0)
            {
                return HttpUtility.HtmlEncode(text);
            }

            return string.Join("</br >", lines.Select(l => HttpUtility.HtmlEncode(l)));
        }

        /// <summary>
        /// Renders a dropdown from ValueOptions, with lock, hover help and hint. With null options,
        /// an empty select is produced.
        /// </summary>
        private static string RenderSelection(
            PlugInPropertyDescription property,
            string elementName,
            string value,
            string defaultValue,
            bool ignoreProtection,
            bool authorised)
        {
            var element = new StringBuilder(string.Empty);

            // Unlike RenderTextBox, only the Protected text decides protection here; there is no
            // password case.
            var protect = authorised && !ignoreProtection && !string.IsNullOrEmpty(property.Protected);
            var display = protect && value != null;
            int numberOfIcons = protect ? 1 : 0;
            if (protect)
            {
                element.Append(RenderProtectedLink(display));
            }

            // Expandable only raises the icon count used for spacing; no expandable help markup is
            // appended for a select.
            if (property.Expandable)
            {
                numberOfIcons++;
            }

            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
            {
                numberOfIcons++;
                element.Append(RenderNonExpandableHelp(hover));
            }
            bool overridePrettyValidation = property.IsIdentifying || property.IsIdentifyingUrl || property.RequiresReset;
            var sizeClass = property.UseSmallInputBox ? "continua-input-auto-width " : "continua-input-small ";
            element.AppendFormat("<select name=\"{0}\" id=\"{0}\" class=\"continua-form-control {1} {2}\" ",
                elementName,
                sizeClass,
                GetValidationClasses(property.Validation, property.IsRequired, overridePrettyValidation, numberOfIcons));

            if (!authorised || display)
            {
                element.Append("disabled=\"disabled\" style=\"display: inline;\"");

                if (!string.IsNullOrEmpty(value))
                    element.Append(" title=\"" + HttpUtility.HtmlAttributeEncode(value) + "\"");
            }

            element.Append(">");
            // The default is applied only inside this block, so with no options the value is never
            // defaulted.
            if (property.ValueOptions != null)
            {
                if (value == null)
                {
                    value = defaultValue;
                }

                foreach (var valueOption in property.ValueOptions)
                {
                    // The cleanup is applied again on each loop pass to the already-cleaned value
                    // before comparing.
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Decode any quotes that may have been double quoted
                        value = value.RemoveUnescapedDoubleQuotes().Replace("\"\"", "\"");
                    }
                    var id = valueOption.Id ?? string.Empty;
                    // Matching ignores case, and a null Id is compared as empty. Every option that
                    // matches gets selected="selected".
                    bool selected = id.Equals(value, StringComparison.OrdinalIgnoreCase);
                    var tag = string.IsNullOrEmpty(valueOption.Tag) ? string.Empty : string.Format(" data-tag=\"{0}\" ", HttpUtility.HtmlAttributeEncode(valueOption.Tag));
                    element.AppendFormat("<option value=\"{0}\"{1}{2}>{3}</option>", HttpUtility.HtmlAttributeEncode(id),
                        selected ? " selected=\"selected\"" : string.Empty, tag,
                        HttpUtility.HtmlEncode(valueOption.DisplayName));
                }
            }

            element.Append("</select>");

            if (display)
                element.Append(RenderProtectedLinkValidation(property.Protected));

            element.Append(RenderHintText(property.Description));

            return element.ToString();
        }

        /// <summary>
        /// Renders one radio input and label per option, sharing elementName as the group name,
        /// with lock, hover help and hint around them.
        /// </summary>
        private static string RenderRadioButtons(
            PlugInPropertyDescription property,
            string elementName,
            string value,
            string defaultValue,
            bool ignoreProtection,
            bool authorised)
        {
            var element = new StringBuilder(string.Empty);

            var protect = authorised && !ignoreProtection && !string.IsNullOrEmpty(property.Protected);
            var display = protect && value != null;
            int numberOfIcons = protect ? 1 : 0;
            if (protect)
            {
                element.Append(RenderProtectedLink(display));
            }

            if (property.Expandable)
            {
                numberOfIcons++;
            }

            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
            {
                numberOfIcons++;
                element.Append(RenderNonExpandableHelp(hover));
            }

            // Pretty validation counts as required here too, matching GetValidationClasses.
            bool isRequired = property.IsRequired || property.Validation == PluginValidationType.Pretty;

            if (property.ValueOptions != null)
            {
                // The stored value is trimmed, and the trimmed default is used only when the value
                // is null.
                value = value?.Trim();
                if (value == null)
                {
                    value = defaultValue?.Trim();
                }

                // true if there is a default value
                var valueIsDefault = value != null && property.ValueOptions.Any(x => x.Id.Equals(value, StringComparison.OrdinalIgnoreCase));
                var counter = 1;

                foreach (var valueOption in property.ValueOptions)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Decode any quotes that may have been double quoted
                        value = value.RemoveUnescapedDoubleQuotes().Replace("\"\"", "\"");
                    }
                    var id = valueOption.Id ?? string.Empty;

                    // if there is a default value, only check the chosen radio buton
                    // if there is no default value, only check the first radio button
                    // if there is a default value or this radio button is required, at least one radio button must be checked
                    var currentInputIsDefault = valueIsDefault ? id.Equals(value, StringComparison.OrdinalIgnoreCase) : (isRequired || counter == 1);

                    // counter is read before it is incremented, so ids run elementName_1,
                    // elementName_2 and so on, and the first pass sees counter == 1.
                    string radioButtonId = string.Format("{0}_{1}", elementName, counter++);
                    var valueAttribute = HttpUtility.HtmlAttributeEncode(id);
                    var labelContent = HttpUtility.HtmlEncode(valueOption.DisplayName);

                    string checkedAndDisabled = string.Empty;
                    // Each button in a locked or unauthorised group is disabled on its own; there
                    // is no group-level attribute.
                    if (!authorised || display) //Self-closing tag for legacy & requirement
                    {
                        checkedAndDisabled += " disabled=\"disabled\" style=\"display: inline;\"";
                    }
                    if (currentInputIsDefault)
                    {
                        checkedAndDisabled += " checked=\"checked\"";
                    }

                    if (!string.IsNullOrEmpty(valueOption.Tag))
                        checkedAndDisabled += " data-tag=\"" + HttpUtility.HtmlAttributeEncode(valueOption.Tag) + "\" ";

                    element.AppendFormat("<input type=\"radio\" name=\"{0}\" id=\"{1}\" value=\"{2}\"{3}>",
                        elementName, // name
                        radioButtonId, // id
                        valueAttribute, // value
                        checkedAndDisabled); // disabled and checked?

                    element.AppendFormat("<label for=\"{0}\">{1}</label>",
                        radioButtonId, // for
                        labelContent); // display name

                }
            }

            if (display)
                element.Append(RenderProtectedLinkValidation(property.Protected));

            element.Append(RenderHintText(property.Description));

            return element.ToString();
        }

        /// <summary>
        /// Renders one checkbox per option for a comma-separated stored value. Null options produce
        /// no markup at all, not even the hint.
        /// </summary>
        private static string RenderMultipleSelection(
            PlugInPropertyDescription property,
            string elementName,
            string value,
            string defaultValue,
            bool authorised)
        {
            if (property.ValueOptions == null)
            {
                return string.Empty;
            }

            var element = new StringBuilder(string.Empty);

            var counter = 1;

            // A null value falls back to the default, then to an empty string, so the list split
            // below always has input.
            value = value ?? defaultValue ?? string.Empty;
            var valuestrings = value.CommaDelimitedStringToList();

            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
                element.Append(RenderNonExpandableHelp(hover));

            var first = true;
            foreach (var valueOption in property.ValueOptions)
            {
                var inputId = string.Format("{0}_{1}", elementName, counter++);

                element.AppendFormat("<div class=\"checkbox\">");
                // For optional lists, the first row also carries a hidden input with the same name
                // and a fixed marker value. A submit with nothing ticked then still sends this
                // field, carrying only the marker.
                if ((first) && !property.IsRequired)
                {
                    // send no values to server
                    element.AppendFormat("<input type=\"hidden\" name=\"{0}\" id=\"{0}\" value=\"{1}\" />", elementName, "__☼CheckBoxList☺Marker☼__");
                }

                // Chooses attribute quoting from the Id. If it holds both quote kinds, double
                // quotes become &quot; and double quotes wrap it. If it holds only double quotes,
                // single quotes wrap it. Example: a"b gives value='a"b', and a"b'c gives
                // value="a&quot;b'c".
                var checkBoxValue = valueOption.Id.Contains("\"") && valueOption.Id.Contains("'") ? valueOption.Id.Replace("\"", "&quot;") : valueOption.Id;
                var value2 = string.Format(checkBoxValue.Contains("\"") ? "value='{0}'" : "value=\"{0}\"", checkBoxValue);

                element.AppendFormat("<label class=\"multiSelect\" for=\"{0}\"><input type=\"checkbox\" name=\"{1}\" id=\"{0}\" {2} ", inputId, elementName, value2);

                if (!authorised)
                {
                    element.Append("disabled=\"disabled\" ");
                }

                // A box is checked when any stored entry, once its quoting is cleaned, equals the
                // Id exactly. Case matters here, unlike the dropdown.
                if (valuestrings.Any(v => v.RemoveUnescapedDoubleQuotes().Replace("\"\"", "\"") == valueOption.Id))
                {
                    element.Append("checked=\"checked\" ");
                }

                // On required lists, only the first checkbox carries multirequired, giving client
                // validation one element to attach to.
                if (first && property.IsRequired)
                {
                    element.Append("class=\"multirequired\" ");
                }

                element.AppendFormat("/> {0}</label></div>", HtmlEncodeWithLineBreaks(valueOption.DisplayName));

                first = false;
            }
            return element.ToString();
        }

        /// <summary>
        /// Renders a multi-line box with optional expandable and hover help. It has no protection
        /// handling, and unauthorised users get it disabled.
        /// </summary>
        private static string RenderTextArea(PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool authorised)
        {
            // A Size of zero means four rows; cols is always 4.
            var size = (property.Size == 0) ? 4 : property.Size;
            var element = new StringBuilder(string.Empty);
           
            var numberOfIcons = 0;

            if (property.Expandable)
            {
                numberOfIcons++;
                element.Append(RenderExpandableHelp(property.Patternable, "Each pattern should begin on a new line."));

            }
            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
            {
                numberOfIcons++;
                element.Append(RenderNonExpandableHelp(hover));
            }
            var maxLength = property.MaxLength > 0 ? string.Format("maxlength=\"{0}\" ", property.MaxLength) : string.Empty;
            bool overridePrettyValidation = property.IsIdentifying || property.IsIdentifyingUrl || property.RequiresReset;

            string disabledAttribute = string.Empty;
            if (!authorised) //Self-closing tag for legacy & requirement
            {
                disabledAttribute = "disabled=\"disabled\" ";
            }

            var placeholder = HttpUtility.HtmlAttributeEncode(property.PlaceHolderText ?? string.Empty);
            // Format slots are not in argument order: {3} is the placeholder and {4} the row
            // count. The value goes between the tags as HTML-encoded text content.
            element.AppendFormat("<textarea name=\"{0}\" id=\"{0}\" class=\"continua-form-control continua-input-small {1}{2}\" cols=\"4\" rows=\"{4}\" placeholder=\"{3}\" {5}{6}{7}>",
            elementName,
            property.Expandable ? "autocomplete " : string.Empty,
            GetValidationClasses(property.Validation, property.IsRequired, overridePrettyValidation, numberOfIcons),
            placeholder,
            size,
            InputDisplaysInline(property),
            maxLength,
            disabledAttribute);


            if (value == null)
            {
                value = defaultValue;
            }
            if (!string.IsNullOrEmpty(value))
            {
                element.Append(HttpUtility.HtmlEncode(value));
            }
            element.Append("</textarea>");

            element.Append(RenderHintText(property.Description));

            return element.ToString();
        }

        /// <summary>
        /// Returns the inline style whenever an expandable or hover help icon is expected beside
        /// the control.
        /// </summary>
        private static string InputDisplaysInline(PlugInPropertyDescription property)
        {
            return (property.Expandable || !string.IsNullOrEmpty(property.HoverInformation)) ? "style=\"display: inline;\" " : string.Empty;
        }

        /// <summary>
        /// Renders a number box plus a unit dropdown that share elementName, so both post under one
        /// name. Neither control handles protection.
        /// </summary>
        private static string RenderTimeSpan(PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool authorised)
        {
            var element = new StringBuilder(string.Empty);
            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
            {
                element.Append(RenderNonExpandableHelp(hover));
            }
            bool overridePrettyValidation = property.IsIdentifying || property.IsIdentifyingUrl || property.RequiresReset;

            element.AppendFormat(
                "<input type=\"text\" name=\"{0}\" id=\"{0}\" class=\"continua-form-control continua-input-number-small inline positiveinteger numeric continua-timespan-number {1}\" title=\"{2}\" ",
                elementName,
                GetValidationClasses(property.Validation, property.IsRequired, overridePrettyValidation),
                "Use the Up/Down arrow keys to adjust or type the value in.");

            if (value == null)
            {
                value = defaultValue;
            }

            // A null TimeSpanUnits gives an empty list, and the full TimeSpanUnit enum is then
            // offered instead.
            var units = (property.TimeSpanUnits?.Split(',').ToList()) ?? new List<string>();

            if (units.Count < 1)
            {
                units = Enum.GetValues(typeof(TimeSpanUnit)).Cast<TimeSpanUnit>().Select(x => x.ToString()).ToList();
            }
            // The stored or default value is split into a number (Item1) and a unit name (Item2)
            // for the allowed units, with "0.00:30:00" passed as the fallback.
            var timeSpan = TimespanUtils.GetTimeSpanValues(value, units, "0.00:30:00");

            var timeValue = timeSpan.Item1;
            var timeUnit = timeSpan.Item2;

            var disabledAttribute = authorised ? string.Empty : "disabled=\"disabled\" ";
            // The number box is opened in the format call above and closed here, once the value is
            // known.
            element.AppendFormat("value=\"{0}\" {1}/>", timeValue, disabledAttribute);
            element.AppendFormat(
                "<select name=\"{0}\" class=\"continua-form-control continua-input-auto-width inline continua-timespan-unit\" {1}>",
                elementName, disabledAttribute);

            // Entries that do not parse as TimeSpanUnit are skipped. The selected option is the
            // one whose name matches the unit from the split, ignoring case.
            foreach (var unit in units)
            {
                if (!Enum.TryParse(unit, out TimeSpanUnit timeSpanUnit))
                    continue;
                var selected = unit.Equals(timeUnit, StringComparison.OrdinalIgnoreCase) ? " selected=\"selected\"" : string.Empty;
                element.AppendFormat("<option value=\"{0}\"{1}>{2}</option>", unit, selected, unit);
            }

            element.Append("</select>");

            element.Append(RenderHintText(property.Description));

            return element.ToString();
        }

        /// <summary>
        /// Renders a checkbox wrapped in its own label that carries the property name.
        /// RenderFormGroup relies on this and leaves out the shared label for booleans.
        /// </summary>
        private static string RenderBoolean(PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised)
        {
            var element = new StringBuilder(string.Empty);

            var lockedMessage = property.Protected;
            var protect = authorised && !ignoreProtection && !string.IsNullOrEmpty(lockedMessage);
            // As in the other renderers, a lock is shown only when a value is stored; the default
            // is applied afterwards.
            var display = protect && value != null;

            if (value == null)
                value = defaultValue;

            element.AppendFormat("<label for=\"{0}\">", elementName);
            if (protect)
                element.Append(RenderProtectedLink(display));

            var hover = GetHoverInformation(property, authorised);
            if (!string.IsNullOrEmpty(hover))
            {
                element.Append(RenderNonExpandableHelp(hover));
            }

            element.AppendFormat("<input type=\"checkbox\" name=\"{0}\" id=\"{0}\" value=\"true\" ", elementName);

            // Only a string that bool.TryParse reads as true, such as "true" or "True", checks the
            // box. Null, empty or unparsable values leave it unchecked.
            if (bool.TryParse(value, out var boolValue) && boolValue)
                element.Append("checked=\"checked\" ");

            string disabledAttribute = string.Empty;
            if (!authorised || display) //Self-closing tag for legacy & requirement
            {
                disabledAttribute = "disabled=\"disabled\" style=\"display: inline;\" ";
            }

            element.Append(disabledAttribute + "/>");
            // The box posts the fixed value "true" only when ticked. The name appears after the
            // box, inside the label, so clicking the text toggles it.
            element.Append(HtmlEncodeWithLineBreaks(property.Name));
            if (display)
                element.Append(RenderProtectedLinkValidation(property.Protected));
            element.Append("</label>");
            return element.ToString();
        }

        /// <summary>
        /// Renders one fixed row per option that has a non-empty Id, each with a hidden key and an
        /// editable value box. Stored values come from a JSON list of pairs matched by key.
        /// </summary>
        private string RenderNameValuePairList(PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised, string rendererId)
        {
            var placeholder = string.Empty;

            var nameValuePairSelection = new StringBuilder(string.Empty);
            string newStyleAttribute = string.Empty;

            // Height is derived from Size, or else the option count. Example: Size 0 with 3
            // options gives 27.5 + 40 × 3 = 147.5px; with no rows, no height style is set.
            var rowCount = (property.Size > 0) ? property.Size
                : ((property.ValueOptions != null) ? property.ValueOptions.Count : 0);
            if (rowCount > 0)
            {
                // 40 pixels for each row: 38 from each input box and 2
                // for borders. Then add 27.5px for padding.
                double height = 27.5 + 40 * rowCount;
                newStyleAttribute = string.Format(" style=\"height: {0}px\"", height);
            }

            nameValuePairSelection.AppendFormat(
                "<div class=\"nameValuePairListTable nameValuePairListTable_{0} \" data-property-name=\"{1}\" data-placeholder=\"{2}\"{3}>",
                rendererId, elementName, placeholder, newStyleAttribute);

            // Only a bracketed value is parsed as JSON pairs; any other non-null value is treated
            // as one plain value.
            var existingValues = value != null && value.StartsWith("[") && value.EndsWith("]");
            List<KeyValuePair<string, string>> details;
            if (existingValues)
            {
                details = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(value);
            }
            else
            {
                details = new List<KeyValuePair<string, string>>();
            }
            // Always render all the pre-defined options (if any)
            if (property.ValueOptions != null)
            {
                // List all possible name value pairs.
                foreach (var key in property.ValueOptions)
                {
                    // The option Id is attribute-encoded before use, so stored pair keys must
                    // match the encoded form.
                    var id = HttpUtility.HtmlAttributeEncode(key.Id ?? string.Empty);

                    if (!string.IsNullOrEmpty(id))
                    {
                        // FirstOrDefault yields a default pair with null key and value when
                        // nothing matches; the comparison below detects that case.
                        var kvp = details.FirstOrDefault(kvp2 => kvp2.Key == id);

                        var currentKey = id;
                        // Value precedence: with a plain stored value, every row shows that value,
                        // which may be null. With JSON and a matching key, the pair's value is
                        // shown, or the default if it is null. With JSON and no match, the default
                        // is shown.
                        var currentValue = defaultValue;
                        if (!existingValues)
                        {
                            currentValue = value;
                        }
                        else if (!kvp.Equals(new KeyValuePair<string, string>()))
                        {
                            currentKey = kvp.Key;
                            currentValue = kvp.Value ?? defaultValue;
                        }

                        var displayName = key.DisplayName ?? string.Empty;
                        string valueDecoration = null;
                        // The display name is split at the first '|' by SplitOnFirstMatch. The
                        // returned part becomes the label, and the part placed in valueDecoration
                        // becomes the tooltip, shown as "label (decoration)" unless it equals the
                        // label.
                        displayName = StringExtensions.SplitOnFirstMatch(displayName, "|",
                            ref valueDecoration).Trim();
                        valueDecoration = (valueDecoration ?? string.Empty).Trim();
                        if (valueDecoration != displayName)
                        {
                            valueDecoration = $"{displayName} ({valueDecoration})";
                        }
                        displayName = HttpUtility.HtmlEncode(displayName);

                        // Every row's input gets the nameValuePairValue class, which is passed
                        // through to RenderTextBox as an extra class.
                        RenderNameValuePairListRow(property, elementName, ignoreProtection, authorised, nameValuePairSelection, displayName, "nameValuePairValue", currentKey, currentValue, valueDecoration);
                    }
                }
            }
            nameValuePairSelection.Append("</div>");
            nameValuePairSelection.Append(RenderHintText(property.Description));
            return nameValuePairSelection.ToString();
        }

        /// <summary>
        /// Writes one list row: a hidden key field and label on the left, and the value text box on
        /// the right.
        /// </summary>
        private void RenderNameValuePairListRow(PlugInPropertyDescription property, string elementName,
            bool ignoreProtection, bool authorised, StringBuilder nameValuePairSelection, string displayName,
            string valueInputClass, string currentKey, string currentValue, string toolTip)
        {
            // Each value box is named elementName + "Value_" + key. All rows share one "Key" field
            // name, so keys post as a list alongside their value fields.
            var valueName = elementName + "Value_" + currentKey;
            nameValuePairSelection.Append("<div class=\"nameValuePairListRow form-group\">");
            nameValuePairSelection.Append("<div class=\"left-column\">");
            nameValuePairSelection.AppendFormat("<input type=\"hidden\" name=\"{0}Key\" value=\"{1}\" />", elementName,
                currentKey);
            nameValuePairSelection.AppendFormat("<label title=\"{0}\" for=\"{1}\">{2}</label>", toolTip, elementName,
                displayName);
            nameValuePairSelection.Append("</div>");
            nameValuePairSelection.Append("<div class=\"right-column\">");
            // string.Empty is passed as the default, so a null currentValue renders the box with
            // no value attribute instead of the property default.
            nameValuePairSelection.Append(RenderTextBox(property, valueName, currentValue, string.Empty, valueInputClass,
                ignoreProtection, authorised));
            nameValuePairSelection.Append("</div>");
            nameValuePairSelection.Append("</div>");
        }

        /// <summary>
        /// Renders an editable table of key and value rows. Key choices come from client-side data
        /// pushed into scripts, and a hidden jQuery template is used to add new rows.
        /// </summary>
        private string RenderNameValuePairSelection(PlugInPropertyDescription property, string elementName, string value, string defaultValue, bool ignoreProtection, bool authorised, IList<string> scripts, string rendererId)
        {
            var placeholder = string.Empty;

            // The option data and the placeholder are produced only when both options and a
            // scripts list are supplied; otherwise the placeholder stays empty.
            if (property.ValueOptions != null && scripts != null)
            {
                var nameValuePairSelectionData = new StringBuilder(string.Empty);

                // Emits a JavaScript assignment such as nameValuePairSelectionData_r1.property_Foo
                // = [{id: 'a', text: 'A', tag: ''}]; the page must already define the
                // nameValuePairSelectionData_ object this fragment assigns into.
                nameValuePairSelectionData.AppendFormat("nameValuePairSelectionData_{0}.property_{1} = [", rendererId, elementName);
                bool first = true;

                foreach (var valueOption in property.ValueOptions)
                {
                    var text = HttpUtility.HtmlEncode(valueOption.DisplayName ?? string.Empty);
                    // An option without an Id supplies the placeholder text instead of a choice;
                    // if there are several, the last one wins.
                    if (string.IsNullOrEmpty(valueOption.Id))
                    {
                        placeholder = text;
                    }
                    else
                    {
                        if (!first)
                            nameValuePairSelectionData.Append(", ");
                        first = false;
                        nameValuePairSelectionData.AppendFormat("{{id: '{0}', text: '{1}', tag: '{2}'}}", HttpUtility.HtmlAttributeEncode(valueOption.Id ?? string.Empty), text, HttpUtility.HtmlAttributeEncode(valueOption.Tag ?? string.Empty));
                    }
                }
                nameValuePairSelectionData.AppendFormat("];");
                scripts.Add(nameValuePairSelectionData.ToString());
            }

            var nameValuePairSelection = new StringBuilder(string.Empty);
            string newStyleAttribute = string.Empty;
            // Example: Size 4 gives 27.5 + 35 × 4 = 167.5px. Rows here are 35px, against 40px in
            // the list renderer.
            if (property.Size > 0)
            {
                // 35 pixels for each row: 33 from each input box and 2
                // for borders. Then add 27.5px for padding.
                var height = 27.5 + 35 * property.Size;
                newStyleAttribute = string.Format(" style=\"height: {0}px\"", height);
            }
            nameValuePairSelection.AppendFormat("<div class=\"nameValuePairSelectionTable nameValuePairSelectionTable_{0} expressionTableContainer\" data-property-name=\"{1}\" data-placeholder=\"{2}\"{3}>", rendererId, elementName, placeholder, newStyleAttribute);

            // A null value renders no data rows, leaving only the template.
            if (value != null)
            {
                List<KeyValuePair<string, string>> details;
                if (value.StartsWith("[") && value.EndsWith("]"))
                {
                    details = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(value);
                }
                else
                {
                    // A plain value is spread to one row per option, each keyed by the option Id
                    // with the same value.
                    details = new List<KeyValuePair<string, string>>();
                    if (property.ValueOptions != null)
                    {
                        foreach (var valueOption in property.ValueOptions)
                        {
                            var id = valueOption.Id ?? string.Empty;
                            details.Add(new KeyValuePair<string, string>(id, value));
                        }
                    }
                }

                // Stored rows get only a remove link. A null key falls back to defaultValue as the
                // key.
                foreach (var kvp in details)
                {
                    var currentKey = kvp.Key ?? defaultValue;
                    var currentValue = kvp.Value;
                    RenderNameValuePairSelectionRow(nameValuePairSelectionRowType.Remove, property, elementName, ignoreProtection, authorised, nameValuePairSelection, "nameValuePairValue", currentKey, currentValue);
                }
            }

            nameValuePairSelection.Append("</div>");

            // Hover text is read directly here because GetHoverInformation returns null for this
            // type, so the permissions warning is not added.
            if (!string.IsNullOrEmpty(property.HoverInformation))
            {
                nameValuePairSelection.Append(RenderNonExpandableHelp(property.HoverInformation));
            }

            nameValuePairSelection.Append(RenderHintText(property.Description));

            // append selector row template
            nameValuePairSelection.AppendFormat("<script id=\"nameValuePairSelectorRowTemplate{0}\" class=\"nameValuePairSelectorRowTemplate\" type=\"text/x-jquery-tmpl\" >", elementName);
            // The template row uses empty key and value, and its add/remove links are wrapped in a
            // template condition that the client resolves per row.
            RenderNameValuePairSelectionRow(nameValuePairSelectionRowType.Template, property, elementName, ignoreProtection, authorised, nameValuePairSelection, "nameValuePairValue");
            nameValuePairSelection.Append("</script>");

            return nameValuePairSelection.ToString();
        }

        /// <summary>
        /// Picks the links a selection row carries: Add gives only the add link, Remove only the
        /// remove link, and Template both inside a jQuery template if/else.
        /// </summary>
        private enum nameValuePairSelectionRowType
        {
            Add,
            Remove,
            Template
        }

        /// <summary>
        /// Writes one selection row with a free-text key selector, a value text box and the
        /// add/remove column. key and value default to empty strings for the template row.
        /// </summary>
        private void RenderNameValuePairSelectionRow(nameValuePairSelectionRowType type, PlugInPropertyDescription property, string elementName, bool ignoreProtection, bool authorised, StringBuilder nameValuePairSelection, string valueInputClass, string currentKey = "", string currentValue = "")
        {
            nameValuePairSelection.Append("<div class=\"nameValuePairSelectionRow form-group\">");

            nameValuePairSelection.Append("<div class=\"left-column\">");
            nameValuePairSelection.AppendFormat("<input type=\"text\" name=\"{0}Key\" class=\"nameValuePairSelector continua-form-control\" value=\"{1}\" />", elementName, HttpUtility.HtmlAttributeEncode(currentKey ?? string.Empty));
            nameValuePairSelection.Append("</div>");

            nameValuePairSelection.Append("<div class=\"centre-column\">");
            // The value box name embeds the encoded key, so renaming a key client-side must also
            // rename this field.
            var value = elementName + "Value_" + HttpUtility.HtmlAttributeEncode(currentKey ?? string.Empty);
            nameValuePairSelection.Append(RenderTextBox(property, value, currentValue, string.Empty, valueInputClass, ignoreProtection, authorised));
            nameValuePairSelection.Append("</div>");

            nameValuePairSelection.Append("<div class=\"right-column add-remove\">");
            // For Template, the markup becomes {{if Type == "Add"}} add-link {{else}} remove-link
            // {{/if}}.
            if (type == nameValuePairSelectionRowType.Template)
            {
                nameValuePairSelection.Append("{{if Type == \"Add\"}}");
            }
            // Add and Template get the add link; Remove and Template get the remove link through
            // the check below.
            if (type != nameValuePairSelectionRowType.Remove)
            {
                nameValuePairSelection.Append("<a href = \"#add\" class=\"expressionAdd\" tabindex=\"-1\" title=\"Add new row\">");
                nameValuePairSelection.Append("<span aria-hidden=\"true\" class=\"continua-icon-medium-small iconlink blue icon-add\"></span>");
                nameValuePairSelection.Append("</a>");
            }
            if (type == nameValuePairSelectionRowType.Template)
            {
                nameValuePairSelection.Append("{{else}}");
            }
            if (type != nameValuePairSelectionRowType.Add)
            {
                nameValuePairSelection.Append("<a href = \"#remove\" class=\"expressionRemove\" tabindex=\"-1\" title=\"Remove row\">");
                nameValuePairSelection.Append("<span aria-hidden=\"true\" class=\"continua-icon-medium-small iconlink blue icon-subtract\"></span>");
                nameValuePairSelection.Append("</a>");
            }
            if (type == nameValuePairSelectionRowType.Template)
            {
                nameValuePairSelection.Append("{{/if}}");
            }
            nameValuePairSelection.Append("</div>");

            nameValuePairSelection.Append("</div>");
        }

        /// <summary>
        /// A hidden lock link is still emitted when display is false, so client script can reveal
        /// it later.
        /// </summary>
        private static string RenderProtectedLink(bool display)
        {
            string link = "<a href=\"#\" ";
            if (!display)
                link += "style=\"display:none\" ";
            link += "class=\"protected fieldLocked\" title=\"Update\" tabindex=\"-1\"><span aria-hidden=\"true\" class=\"locked icon-locked iconlink blue continua-icon-normal\"></span></a>";
            return link;
        }

        /// <summary>
        /// The eye link follows the same show-or-hide pattern; callers pass the inverse of the lock
        /// state.
        /// </summary>
        private static string RenderPasswordViewLink(bool display)
        {
            string link = "<a href=\"#\" ";
            if (!display)
                link += "style=\"display:none\" ";
            link += "class=\"showPassword passwordEye\" title=\"Show\" tabindex=\"-1\"><span aria-hidden=\"true\" class=\"icon-eye iconLink blue continua-icon-normal\"></span></a>";
            return link;
        }

        /// <summary>
        /// Emits a hidden warning label holding the protection text for client validation to
        /// reveal; an empty text gives no markup.
        /// </summary>
        private static string RenderProtectedLinkValidation(string protectedText)
        {
            var protectedValidation = string.Empty;
            if (!string.IsNullOrEmpty(protectedText))
            {
                protectedValidation += string.Format("<label generated=\"true\" style=\"display:none\" class=\"lockedWarning\">{0}</label>", protectedText);
            }

            return protectedValidation;
        }

        /// <summary>
        /// An empty hint gives no markup. The hint is inserted as raw HTML inside a div, or a span
        /// when inline, followed by an optional help icon.
        /// </summary>
        private static string RenderHintText(string hint, bool inline = false, string hoverInformation = null)
        {
            if (string.IsNullOrEmpty(hint))
                return string.Empty;

            var tag = inline ? "span" : "div";

            var additionalHover = string.Empty;

            if (!string.IsNullOrEmpty(hoverInformation))
            {
                additionalHover = RenderNonExpandableHelp(hoverInformation);
            }

            return "<" + tag + " class=\"hint continua-help-block\">" + hint + additionalHover + "</" + tag + ">";
        }

        /// <summary>
        /// Builds the expandable icon plus its hidden tooltip, with query-expression and optionally
        /// ANT-pattern links taken from Resources and any extra note.
        /// </summary>
        private static string RenderExpandableHelp(bool antPatterns, string extraInfo = null)
        {
            var help = new StringBuilder(string.Empty);

            help.Append("<a class=\"help icon-help\" tabindex=\"-1\"><img width=\"16\" height=\"16\" src=\"/Content/Images/expandable.png\" alt=\"Expandable\"></a>");
            help.Append("<div class=\"help tooltip slowclose\" style=\"display: none\">");
            help.AppendFormat("<strong>This field supports <a href=\"{0}\" target=\"_blank\" rel=\"noopener noreferrer\" class=\"queryLink\" tabindex=\"-1\">query expressions</a>.</strong>", Resources.Url_Wiki_Expressions);
            // ANT patterns are mentioned only for properties marked Patternable.
            if (antPatterns)
            {
                help.AppendFormat("<br /><strong>This field supports <a href=\"{0}\" target=\"_blank\" rel=\"noopener noreferrer\" class=\"queryLink\" tabindex=\"-1\">ANT patterns</a>.</strong>", Resources.Url_Wiki_AntPatterns);
            }
            help.Append("<br />$ and % are special characters in this field. They can be escaped by doubling the character. ie. '$$' or '%%'.");
            if (extraInfo != null)
            {
                help.AppendFormat(string.Format("<br />{0}", extraInfo));
            }
            help.AppendFormat("</div>");

            return help.ToString();
        }

        /// <summary>
        /// The tooltip text goes into the hidden div unencoded, so callers can pass markup such as
        /// the permissions warning icon.
        /// </summary>
        private static string RenderNonExpandableHelp(string tooltipText)
        {
            return "<a class=\"help icon-help\" tabindex=\"-1\"><span aria-hidden=\"true\" " +
                "data-icon=\"&#xe026;\" class=\"continua-icon-normal iconlink blue\" tabindex=\"-1\"></span></a>" +
                string.Format("<div class=\"help tooltip slowclose\" style=\"display: none\">{0}</div>", tooltipText);
        }

        /// <summary>
        /// It colides with the element _jqValidate._asArticleElement _formValidationStrings.asValidationMessage
        /// within the Validations.js file.
        /// </summary>
        /// <param name="valType">Type of validation noted within PluginValidationType Enum.</param>
        /// <returns></returns>
        private static string GetValidationClasses(PluginValidationType valType, bool isRequired, bool isIdentifying, int numberOfIcons = 0)
        {
            // Starts with a space so the result can follow other classes directly. Example:
            // Pretty, not identifying, one icon gives " required ".
            var valClasses = new StringBuilder(" ");
            if (isRequired || valType == PluginValidationType.Pretty)
            {
                valClasses.Append("required ");
            }
            if (isIdentifying)
            {
                valClasses.Append("identifying ");
            }
            // Zero or one icon needs no extra spacing; two or more add extraIconSpaceN, e.g.
            // extraIconSpace3.
            if (numberOfIcons > 1)
            {
                valClasses.AppendFormat("extraIconSpace{0} ", numberOfIcons);
            }
            // Standard and Pretty add no class of their own. Any other validation type adds its
            // enum name in lower case.
            if (valType != PluginValidationType.Standard && valType != PluginValidationType.Pretty)
            {
                valClasses.AppendFormat("{0} ", valType.ToString().ToLower());
            }
            return valClasses.ToString();
        }
    }
}
