/*
 * Defines the WCF contract for one credential check that takes a username, password and domain and
 * returns a required success flag and message.
 */
using System.ServiceModel;
using System.Runtime.Serialization;

[ServiceContract]
public interface IValidateCredentials
{

    [OperationContract]
    ValidateCredentialsResponse ValidateCredentialsImpersonate(string username, string password, string domain);
}

[DataContract]
public class ValidateCredentialsResponse
{
    [DataMember(IsRequired = true)]
    public bool Success { get; set; }

    [DataMember(IsRequired = true)]
    public string Message { get; set; }
}
