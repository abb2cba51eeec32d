using System.Web.Mvc;
using Continua.Common.Services;
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;

namespace Continua.Web.Areas.Administration.Controllers
{
	public class AboutController : ContinuaController
	{
		#region Actions

		[HttpGet]
		[Breadcrumb("About")]
        [OutputCache(Duration = int.MaxValue)]
		public ActionResult Index()
		{
			// The year is taken after converting the current UTC time with the client's time-zone
			// offset info.
			ViewBag.CopyrightYear = Helpers.ToClientTime(DateTime.UtcNow, TimeZoneOffsetInfo).Year.ToString();
			return View();
		}

		[HttpGet]
		[Breadcrumb("ListIcons")]
		public ActionResult ListIcons()
		{
			var lines = System.IO.File.ReadAllLines(Server.MapPath("~/content/styles/variables/iconVariables.less"));
			Dictionary<string, string> result = new Dictionary<string, string>();
			foreach (var line in lines)
			{
				if (!string.IsNullOrWhiteSpace(line))
				{
					var parts = line.Split(':');
					if (parts.Length >= 2)
					{
						var varName = parts[0].Trim().Trim('@');
						// For a line such as @icon-home: "\e001"; the name becomes icon-home, and
						// trimming spaces, quotes, the semicolon and the backslash leaves the
						// value e001. Lines without a colon are skipped.
						var iconChar = parts[1].Trim().Trim('"', ';', '\\');
						// Only values starting with "e" are kept; each becomes an HTML character
						// reference such as "&#xe001;". A repeated name overwrites the earlier
						// entry.
						if (iconChar.StartsWith("e"))
						{
							string fullChar = "&#x" + iconChar + ";";
							result[varName] = fullChar;
						}
					}
				}
			}
			return View(result);
		}

        #endregion
    }
}
