/*
 * A message list service that must be disposed and can be set up for a list of sessions.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using System;
using System.Collections.Generic;

namespace Evbevik.ASB.Services
{
    public interface IASBMessageListService : IMessageListService, IDisposable
    {
        void InitForSessions(List<ASBSession> sessions);
    }
}
