// The few scripts the plain views need: forms sent as AJAX posts (the controllers answer them with JSON), the
// global banner, and the plug-in property forms drawn by PropertyRenderer.
var continua = (function () {
    function encode(data) {
        var parts = [];
        for (var name in data) {
            if (data.hasOwnProperty(name) && data[name] !== undefined && data[name] !== null)
                parts.push(encodeURIComponent(name) + "=" + encodeURIComponent(data[name]));
        }
        return parts.join("&");
    }

    function post(url, body, done) {
        var request = new XMLHttpRequest();
        request.open("POST", url);
        request.setRequestHeader("X-Requested-With", "XMLHttpRequest");
        request.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        request.onload = function () {
            var result = null;
            try { result = JSON.parse(request.responseText); } catch (e) { result = request.responseText; }
            done(result);
        };
        request.send(typeof body === "string" ? body : encode(body || {}));
    }

    function serialize(form) {
        var parts = [];
        for (var i = 0; i < form.elements.length; i++) {
            var field = form.elements[i];
            if (!field.name || field.disabled) continue;
            if ((field.type === "checkbox" || field.type === "radio") && !field.checked) continue;
            if (field.type === "select-multiple") {
                for (var j = 0; j < field.options.length; j++)
                    if (field.options[j].selected) parts.push(encodeURIComponent(field.name) + "=" + encodeURIComponent(field.options[j].value));
                continue;
            }
            parts.push(encodeURIComponent(field.name) + "=" + encodeURIComponent(field.value));
        }
        return parts.join("&");
    }

    function showResult(form, text, isError) {
        var box = form.querySelector(".form-message");
        if (!box) {
            box = document.createElement("div");
            box.className = "form-message";
            form.insertBefore(box, form.firstChild);
        }
        box.className = "form-message " + (isError ? "flash-error" : "flash-information");
        box.textContent = text;
    }

    // Forms marked data-ajax post their fields; an AjaxError or a validation error ({isValidationError, message}) is
    // shown on the form, as is a test button's false, anything else reloads the page (or goes to data-redirect, or
    // shows data-success).
    document.addEventListener("submit", function (e) {
        var form = e.target;
        if (!form.hasAttribute("data-ajax")) return;
        e.preventDefault();
        if (form.hasAttribute("data-confirm") && !window.confirm(form.getAttribute("data-confirm"))) return;
        // A button with formaction sends the form elsewhere (a test message, say) and may say data-success itself.
        var button = e.submitter && e.submitter.hasAttribute("formaction") ? e.submitter : form;
        post(button === form ? form.action : button.getAttribute("formaction"), serialize(form), function (result) {
            if (result && (result.IsError || result.isValidationError)) {
                showResult(form, result.ErrorMessage || result.message || "An error occurred.", true);
            } else if (result === false && button !== form) {
                showResult(form, "The plug-in's settings are not valid.", true);
            } else if (button.hasAttribute("data-success")) {
                showResult(form, button.getAttribute("data-success"), false);
            } else if (form.hasAttribute("data-redirect")) {
                window.location = form.getAttribute("data-redirect");
            } else {
                window.location.reload();
            }
        });
    });

    // A saved secret is drawn locked (disabled, showing its mask); its lock link lets it be changed. Posted as the
    // mask, or left locked, it keeps the saved value.
    document.addEventListener("click", function (e) {
        var link = e.target.closest ? e.target.closest("a.fieldLocked") : null;
        if (!link) return;
        e.preventDefault();
        var field = link.nextElementSibling;
        while (field && !(field.tagName === "INPUT" && field.disabled)) field = field.nextElementSibling;
        if (!field) return;
        field.disabled = false;
        field.focus();
        link.style.display = "none";
    });

    function banner(url) {
        post(url, { previousHash: "", firstLoad: true }, function (result) {
            var box = document.getElementById("global-banner");
            if (result && result.data && result.data.isEnabled && result.data.content) {
                box.className = "banner banner-" + result.data.messageType;
                box.innerHTML = result.data.content;
                box.hidden = false;
            }
        });
    }

    // Shows the plug-in's property form (drawn by PropertyRenderer) in the given element.
    function loadPlugIn(url, data, target) {
        post(url, data, function (html) {
            target.innerHTML = typeof html === "string" ? html : "";
            // Scripts set as HTML do not run: the form's own (its rules) run as fresh copies; templates stay as they are.
            var scripts = target.querySelectorAll("script");
            for (var i = 0; i < scripts.length; i++) {
                if (scripts[i].type) continue;
                var script = document.createElement("script");
                script.text = scripts[i].text;
                scripts[i].parentNode.replaceChild(script, scripts[i]);
            }
        });
    }

    return { post: post, serialize: serialize, banner: banner, loadPlugIn: loadPlugIn, showResult: showResult };
})();

// PropertyRenderer calls this for each plug-in form it draws: a property with rules (visibilityRulesAnd/Or: all or any
// of them hold) shows, or is disabled, as the properties its rules watch are set, on load and whenever they change.
// The rules' Operator and Type are the numbers of PlugInRuleOperator and RuleType.
function initPlugInFields(rendererId, rules) {
    var operators = ["Equal", "NotEqual", "Contains", "NotContains", "ContainsKey", "ContainsTag", "IsContained", "In", "IsEmpty", "PropertyBool"];
    var form = document.currentScript ? document.currentScript.parentNode : document;

    function named(name) {
        return form.querySelectorAll("[name=\"" + name + "\"]");
    }

    // The watched property's chosen options, checked boxes or text (a lone check box: "true" or "false"), or their
    // comma-separated tags.
    function valuesOf(name, useTag) {
        var fields = named(name), values = [];
        for (var i = 0; i < fields.length; i++) {
            var field = fields[i];
            if (field.type === "hidden" && fields.length > 1) continue;
            if (field.type === "checkbox" && fields.length === 1) {
                values.push(String(field.checked));
                continue;
            }
            var chosen = field.options ? field.selectedOptions : (field.type === "checkbox" || field.type === "radio") && !field.checked ? [] : [field];
            for (var j = 0; j < chosen.length; j++) {
                if (!useTag) values.push(chosen[j].value.toLowerCase());
                else if (chosen[j].getAttribute("data-tag")) values = values.concat(chosen[j].getAttribute("data-tag").toLowerCase().split(","));
            }
        }
        return values;
    }

    function holds(rule) {
        var values = valuesOf(rule.OnChangeElement, rule.UseTag), text = values.join(","), value = (rule.Value || "").toLowerCase();
        switch (operators[rule.Operator]) {
            case "Equal": return text === value;
            case "NotEqual": return text !== value;
            case "Contains": return text.indexOf(value) >= 0;
            case "NotContains": return text.indexOf(value) < 0;
            case "IsContained":
            case "In": return values.some(function (v) { return value.split(",").indexOf(v) >= 0; });
            case "IsEmpty": return text === "";
            default: return values.indexOf(value) >= 0; // ContainsKey, ContainsTag, PropertyBool: one of the values (or tags)
        }
    }

    function apply() {
        var results = {};
        for (var i = 0; i < rules.length; i++) {
            var key = rules[i].Type + " " + rules[i].Element;
            (results[key] = results[key] || []).push(holds(rules[i]));
        }
        for (key in results) {
            var type = key.split(" ")[0], container = form.querySelector("[id=\"" + key.substring(type.length + 1) + "\"]");
            if (!container) continue;
            var passed = results[key].filter(Boolean).length;
            if (type === "0") {
                container.style.display = (container.classList.contains("visibilityRulesOr") ? passed > 0 : passed === results[key].length) ? "" : "none";
            } else if (type === "2") {
                // Fields drawn disabled (no rights) stay so.
                var fields = container.querySelectorAll("input, select, textarea");
                for (var j = 0; j < fields.length; j++) {
                    if (passed > 0 && !fields[j].disabled) {
                        fields[j].disabled = true;
                        fields[j].setAttribute("data-rule-disabled", "");
                    } else if (passed === 0 && fields[j].hasAttribute("data-rule-disabled")) {
                        fields[j].disabled = false;
                        fields[j].removeAttribute("data-rule-disabled");
                    }
                }
            }
        }
    }

    for (var i = 0; i < rules.length; i++) {
        var fields = named(rules[i].OnChangeElement);
        for (var j = 0; j < fields.length; j++)
            fields[j].addEventListener("change", apply);
    }
    apply();
}
