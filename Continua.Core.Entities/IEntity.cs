/*
 * Entity contract: Guid identity, archived flag, and two yes/no checks over a string-keyed
 * property map.
 */
using System;
using System.Collections.Generic;

namespace Continua.Core.Entities
{
    public interface IEntity
    {
        Guid Id { get; set; }
        bool Archived { get; set; }

        bool CanSendChangeMessage(Dictionary<string, object> propertyMap);

        bool IsTypeChange(Dictionary<string, object> propertyMap);
    }
}
