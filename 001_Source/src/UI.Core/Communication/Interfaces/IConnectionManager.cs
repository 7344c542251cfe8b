/*
 * Declares a connection manager interface that has no members, so it can only mark the types that
 * implement it.
 */
namespace UI.Core.Communication.Interfaces
{
    public interface IConnectionManager
    {
    }
}
