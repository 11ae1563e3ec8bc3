/*
 * Turns a target set's media choice into fields on a dynamic query, and manages the server
 * session. Logon sends the stored credentials, keeps the session cookie from the reply and puts it
 * in the shared HTTP client's default headers so later requests carry it. Logoff sends that cookie
 * back, but returns true without a request when no cookie is held. Both session calls go through
 * SendRequest and read only the first element of the returned list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Http;
using Newtonsoft.Json;
using System.Dynamic;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        #region Methods

        /// <summary>
        /// Only the MID and GROUPLABEL cases add a second field, and each first checks its label: a
        /// null, empty or whitespace label throws before the query is changed.
        /// </summary>
        private static void SetupMediaTarget(CreateTargetSet targetSet, dynamic query)
        {
            switch (targetSet.MediaTargetType)
            {
                case TargetMediaBy.AnyMediaNotInGroup:
                    query.MediaTargetType = "NOT";
                    break;
                case TargetMediaBy.AnyMedia:
                    query.MediaTargetType = "ANY";
                    break;
                case TargetMediaBy.SpecificMediaId:
                    if (string.IsNullOrWhiteSpace(targetSet.MediaLabel))
                    {
                        throw new ArgumentException("Invalid media label", "targetSet");
                    }
                    query.MediaTargetType = "MID";
                    query.MIDLabel = targetSet.MediaLabel;
                    break;
                case TargetMediaBy.MediaInGroup:
                    if (string.IsNullOrWhiteSpace(targetSet.GroupLabel))
                    {
                        throw new ArgumentException("Invalid group label", "targetSet");
                    }
                    query.MediaTargetType = "GROUPLABEL";
                    query.GroupLabel = targetSet.GroupLabel;
                    break;
                // Any TargetMediaBy value other than the four handled cases is rejected here.
                default:
                    throw new ArgumentOutOfRangeException("targetSet", "Invalid target media");
            }
        }		

        private void Logon()
        {
            dynamic logonRequestEntity = new ExpandoObject();
            logonRequestEntity.UserName = _credentials.UserName;
            logonRequestEntity.PasswordDecrypted = _credentials.Password;

            dynamic response = SendRequest<IEnumerable<ExpandoObject>>(logonRequestEntity, "Logon");
            _sessionCookie = response[0].SessionCookie;
            
            // Removing any existing header first lets a repeated logon replace the cookie rather
            // than add the same key twice.
            if (_client.DefaultHeaders.ContainsKey("SessionCookie"))
            {
                _client.DefaultHeaders.Remove("SessionCookie");
            }
            _client.DefaultHeaders.Add("SessionCookie", _sessionCookie);
        }

        private bool Logoff()
        {
            if (string.IsNullOrEmpty(_sessionCookie))
            {
                return true;
            }

            dynamic entity = new ExpandoObject();
            entity.SessionCookie = _sessionCookie;
            // The Success flag of the first reply element becomes the result.
            dynamic response = SendRequest<IEnumerable<ExpandoObject>>(entity, "Logoff");
            return response[0].Success;
        }
        #endregion;
    }
}
