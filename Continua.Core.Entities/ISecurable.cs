/*
 * Each securable exposes a read-only Id, a parent securable link, and its kind from SecurableType.
 */
using System;

namespace Continua.Core.Entities
{
    public interface ISecurable
    {
        Guid Id { get; }

        ISecurable ParentSecurable { get; }

        SecurableType GetSecurableType();
    }

    public enum SecurableType
    {
        Project,
        Configuration,
        Root
    }
}
