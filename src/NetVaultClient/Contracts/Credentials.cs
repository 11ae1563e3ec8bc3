/*
 * Holds a user name and password as a data contract for serialization. The empty constructor
 * serves the serializer; the other constructor sets both values.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    [DataContract(Name = "credentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Credentials
    {
        public Credentials()
       {
       }

       public Credentials(string userName, string password)
       {
           UserName = userName;
           Password = password;
       }

       /// <summary>
       /// The member names are fixed here, so renaming a property does not change its serialized
       /// name.
       /// </summary>
       [DataMember(Name = "UserName")]
       public string UserName { get; set; }

       [DataMember(Name = "Password")]
       public string Password { get; set; }
   }
}
