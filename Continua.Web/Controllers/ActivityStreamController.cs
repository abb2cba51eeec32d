/*
 * Renders the activity stream summary for an optional id, loaded through the core service; a
 * security fault from that service yields an empty list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Controllers
{
    public class ActivityStreamController : ContinuaController
    {
        public ActionResult Summary(Guid? id)
        {
            IEnumerable<ActivityDTO> activities = null;

            try
            {
                With<ICoreService>(x => activities = x.GetActivityStream(id));
            }
            catch (FaultException<Common.Services.Faults.SecurityFault>)
            {
                // An empty array, rather than null, gives the view a model it can still enumerate.
                activities = new ActivityDTO[] {};
            }

            return View(activities);
        }
    }
}
