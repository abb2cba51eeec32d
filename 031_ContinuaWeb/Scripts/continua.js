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

    // Forms marked data-ajax post their fields; an AjaxError is shown on the form, anything else reloads the page
    // (or goes to data-redirect, or shows data-success).
    document.addEventListener("submit", function (e) {
        var form = e.target;
        if (!form.hasAttribute("data-ajax")) return;
        e.preventDefault();
        if (form.hasAttribute("data-confirm") && !window.confirm(form.getAttribute("data-confirm"))) return;
        // A button with formaction sends the form elsewhere (a test message, say) and may say data-success itself.
        var button = e.submitter && e.submitter.hasAttribute("formaction") ? e.submitter : form;
        post(button === form ? form.action : button.getAttribute("formaction"), serialize(form), function (result) {
            if (result && result.IsError) {
                showResult(form, result.ErrorMessage || "An error occurred.", true);
            } else if (result === false) {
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
        });
    }

    return { post: post, serialize: serialize, banner: banner, loadPlugIn: loadPlugIn, showResult: showResult };
})();

// PropertyRenderer calls this for each plug-in form it draws; the plain views need nothing more from it.
function initPlugInFields() {
}
