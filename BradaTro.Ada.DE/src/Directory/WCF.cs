// Replacement for the directory service's client assembly (LANDETRO.Directory.*), which is not
// available here: written from its callers in this library, members they call only.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;

namespace LANDETRO.Directory.WCF
{
    public enum AuthenticationType
    {
        /// <summary>
        /// The credentials configured for the endpoint.
        /// </summary>
        Default,
        /// <summary>
        /// The user name and password of the current thread's GFIDSIdentity.
        /// </summary>
        UsingPassword
    }

    /// <summary>
    /// A channel to the directory service endpoint configured for contract T in the application's
    /// .config; disposing closes it.
    /// </summary>
    public class WCFClient<T> : IDisposable where T : class
    {
        private ChannelFactory<T> factory;

        public WCFClient()
            : this(AuthenticationType.Default)
        {
        }

        public WCFClient(AuthenticationType authenticationType)
        {
            factory = new ChannelFactory<T>("*");
            if (authenticationType == AuthenticationType.UsingPassword)
            {
                GFIDSIdentity identity = (GFIDSIdentity)Thread.CurrentPrincipal.Identity;
                factory.Credentials.UserName.UserName = identity.Name;
                factory.Credentials.UserName.Password = identity.Password;
            }
            Client = factory.CreateChannel();
        }

        public T Client { get; private set; }

        public void Dispose()
        {
            ICommunicationObject channel = Client as ICommunicationObject;
            try
            {
                if (channel != null && channel.State != CommunicationState.Faulted)
                {
                    channel.Close();
                }
                factory.Close();
            }
            catch (Exception)
            {
                factory.Abort();
            }
        }
    }

    [DataContract]
    public class GFIDSIdentity : IIdentity
    {
        [DataMember]
        private string name;

        public GFIDSIdentity(string user, string password)
        {
            name = user;
            Password = password;
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Sent with the user name by WCFClient; never serialized.
        /// </summary>
        public string Password { get; private set; }

        public string AuthenticationType
        {
            get { return "GFIDS"; }
        }

        public bool IsAuthenticated
        {
            get { return !string.IsNullOrEmpty(name); }
        }
    }

    [DataContract]
    public class GFIDSPrincipal : IPrincipal
    {
        [DataMember]
        private GFIDSIdentity identity;

        public GFIDSPrincipal(GFIDSIdentity identity)
        {
            this.identity = identity;
            Roles = new string[0];
        }

        public IIdentity Identity
        {
            get { return identity; }
        }

        [DataMember]
        public string[] Roles { get; set; }

        public bool IsInRole(string role)
        {
            return Roles != null && Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
        }
    }
}
