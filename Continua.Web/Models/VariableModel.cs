/*
 * Extends the variable DTO with what the variables editor needs: prompt settings, option lists,
 * edit and delete URLs, and values reshaped for display. The converting constructor copies a DTO,
 * shifting date and time values with the supplied time-zone offset and replacing a non-empty
 * password with asterisks. Derived properties then compute a friendly prompt name, split
 * multiple-selection values, and decide whether the value is treated as secure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Utils;

namespace Continua.Web.Models
{
    public class VariableModel : VariableDTO
    {
        /// <summary>
        /// Kept from construction; the converting constructor passes it to the date and time
        /// conversion.
        /// </summary>
        private readonly TimeZoneOffsetInfo _timeZoneOffsetInfo;
        private string _getUrl;
        private string _deleteUrl;

        public VariableModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            this._timeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        //Useful for converting a VariableDTO to a VariableModel.
        public VariableModel(TimeZoneOffsetInfo timeZoneOffsetInfo, VariableDTO dto) : this(timeZoneOffsetInfo)
        {
            Id = dto.Id;
            Name = dto.Name;
            Description = dto.Description;
            // The element type is stored as its enum name, e.g. ElementType.Date becomes "Date".
            VariableType = dto.ElementType.ToString();

            // Here we need to convert the DateTime value to the local time zone
            // for those controls that require it, (date, date and time)

            if (dto.ElementType == ElementType.DateTime || dto.ElementType == ElementType.Date || dto.ElementType == ElementType.Time)
            {
                // Runs on the DTO before Value is copied below, so the copied value is whatever
                // the conversion leaves in dto.Value.
                DatePickerUtils.ConvertDateTimeVariableValue(_timeZoneOffsetInfo, dto);
            }

            MaskValue = dto.MaskValue;
            // A non-empty password is replaced by asterisks so the real value never reaches the
            // model; an empty one stays empty, so unset and set passwords can still be told apart.
            if (dto.ElementType == ElementType.Password && !string.IsNullOrEmpty(dto.Value))
                Value = "**********"; //hide the actual value
            else
                Value = dto.Value;

            // Starts false; the DTO carries no prompt details, so anything else must set it.
            HasPrompt = false;
            ExpandExpressions = dto.ExpandExpressions;
            OverridesParent = dto.OverridesParent;
            IsOverridden = dto.IsOverridden;
        }

        public string VariableType { get; set; }
        public string PromptType { get; set; }
        public string DisplayOrder { get; set; }
        public int? MaxDisplayOrder { get; set; }

        public string PromptTypeName
        {
            get
            {
                if (PromptType == null) return null;
                // Matching ignores case, e.g. "Selection" gives "Dropdown Select", "" gives
                // "(none)", and unknown types are returned unchanged.
                switch (PromptType.ToLower())
                {
                    case "boolean":
                        return "Single Checkbox";
                    case "multipleselection":
                        return "Checkbox Select";
                    case "selection":
                        return "Dropdown Select";
                    case "":
                        return "(none)";
                    default:
                        return PromptType;
                }
            }
        }

        public string[] OptionListLabels { get; set; }

        public string[] OptionListValues { get; set; }

        public string GetUrl
        {
            get { return _getUrl; }
            set
            {
                // Assigning either URL, even null, marks the variable editable.
                IsEditable = true;
                _getUrl = value;
            }
        }

        public string DeleteUrl
        {
            get { return _deleteUrl; }
            set
            {
                // Same rule as GetUrl: any assignment sets IsEditable.
                IsEditable = true;
                _deleteUrl = value;
            }
        }

        public bool HasPrompt { get; set; }
        public bool IsEditable { get; set; }
        public bool Required { get; set; }
        public bool ExpandExpressionsInOptions { get; set; }
        public bool ReadOnlyOnPromotion { get; set; }
        public bool ReadOnly { get; set; }

        public string[] Values
        {
            get
            {
                var valueString = Value;
                // Only non-blank multiple-selection values are split, on commas with '"' passed as
                // the quote character; everything else becomes a one-element array, which may hold
                // null or blank.
                if (PromptType?.ToLower() == "multipleselection" && !string.IsNullOrWhiteSpace(valueString))
                {
                    return valueString.SplitWithQuotes(new[] {','}, '"', StringSplitOptions.None, true).ToArray();
                }
                return new[] {valueString};
            }
        }

        /// <summary>
        /// Masked values and password prompts (any letter case) both count as secure.
        /// </summary>
        public bool Secure => MaskValue || PromptType?.ToLower() == "password";

        public List<VariablePromptValidationExpressionDTO> ValidationExpressions { get; set; }

        
    }
}
