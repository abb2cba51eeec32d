/*
 * Carries a page of users for a user id, along with the groups offered in a dialog.
 */
using System;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using System.Collections.Generic;


namespace Continua.Web.Areas.Administration.Models
{
    public class UserDetails
    {
        public Guid UserId { get; set; }
        public PageableEnumeration<UserDTO> Users { get; set; }
        public List<GroupDTO> GroupsForDialog { get; set; }
    }
}
