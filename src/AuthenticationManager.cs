/*
 * Obtains and holds an access token for the OPS service whose base URL comes from the application
 * settings. A single lazily created instance is built with a client that sends the key and secret
 * as basic authentication, and it requests a token at once in its constructor. Callers read
 * AccessToken and can call UpdateToken again to replace it.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;

namespace PatentWaiter
{
    internal class AuthenticationManager
    {
        // get a apikey and a apisecret from a registered account at http://www.epoline.org/portal
        private static string AUTH_KEY = "YOUR_OPS_CONSUMER_KEY";
        private static string AUTH_SECRET = "YOUR_OPS_CONSUMER_SECRET";

        private static AuthenticationManager instance = null;

        public static AuthenticationManager Instance { 
            get
            {
                // Created on first read if Initialize has not run yet; calling Initialize again
                // replaces the instance and so requests a fresh token.
                if(instance == null)
                    Initialize();
                return instance;
            } 
        }


        private RestClient client;

        public static void Initialize() { 
            instance = new AuthenticationManager();
        }

        private AuthenticationManager() 
        {
            // The client sends key and secret as basic auth, which the token request needs.
            this.client = new RestClient(new RestClientOptions(Properties.Settings.Default.OpsUrl)
            {
                Authenticator = new HttpBasicAuthenticator(AUTH_KEY, AUTH_SECRET)
            });
            UpdateToken();
        }


        public string AccessToken { get; set; }

        public void UpdateToken()
        {
            RestRequest request = new RestRequest("auth/accesstoken", Method.Post);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
            // The request is a client-credentials grant sent as a form-encoded POST to
            // auth/accesstoken.
            var response = client.Execute(request);
            // On a failed response AccessToken keeps its previous value, which is null if no
            // request has succeeded yet.
            if (response.IsSuccessful)
            {
                dynamic d = JObject.Parse(response.Content);
                AccessToken = d["access_token"];
            }
        }
    }
}
