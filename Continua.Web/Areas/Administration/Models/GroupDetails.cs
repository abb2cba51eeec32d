/*
 * Carries a page of groups for a user id, together with the group and user entity lists used to
 * fill dialogs.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using System;
using System.Collections.Generic;


namespace Continua.Web.Areas.Administration.Models
{
    public class GroupDetails
    {

        public Guid UserId { get; set; }
        public PageableEnumeration<GroupDTO> Groups { get; set; }
        public List<EntityDTO> GroupsForDialog { get; set; }
        public List<EntityDTO> UsersForDialog { get; set; }
    }
}
