/*
 * Declares how an advanced response is turned into a collection of login ids or a failed Result.
 */
using System.Collections.Generic;
using Jalterex.Functional;
using UI.Core.Communication.Responses.AdvancedResponses;

namespace UI.Core.Communication.ResponseHandlers
{
    public interface ILogInListResponseHandler
    {
        Result<ICollection<ulong>> HandleResponse(AdvancedResponse response);
    }
}
