/*
 * Holds the connection settings for a directory server and checks them. Create fills every
 * property from its arguments. Validate then reports which required values are missing. Until it
 * is called, nothing stops a blank or zero value from being stored.
 */
using System.Text;
using AdStorage.Properties;

namespace AdStorage;

public class DomainConfiguration
{
    /// <summary>
    /// Создание корректной конфигурации только на основе входящих параметров
    /// </summary>
    /// <param name="address">Сервер домена</param>
    /// <param name="port">Порт (default=389)</param>
    /// <param name="name">Пользователь AD</param>
    /// <param name="password">Пароль пользователя AD</param>
    /// <param name="domain">Домен </param>
    /// <param name="rootDistinguishedName">Корневой узел AD</param>
    public static DomainConfiguration Create(string address, int port, string name, string password, string domain, 
        string rootDistinguishedName, string rootGroup) 
    {
        // No checks run here, so the result may still fail Validate, for example when name is
        // blank or port is 0.
        return new DomainConfiguration
        {
            Name = name, Password = password, Address = address, 
            Port = port, RootDistinguishedName = rootDistinguishedName, 
            Domain = domain, RootGroup = rootGroup
        };
    }
    
    /// <summary>
    /// Every check runs with no early exit, so the reporter collects one line per bad field: Name
    /// empty plus Port 0 gives two lines and false. With a null reporter, only the bool is
    /// produced.
    /// </summary>
    public bool Validate(StringBuilder? reporter) {
       var isValid = true;
       // A value that is null, empty or only whitespace counts as wrong.
       void Check(string paramValue, string paramName)
       {
           if(string.IsNullOrWhiteSpace(paramValue)){
               reporter?.AppendLine(
                   string.Format(Resource.ArgumentIsWrong, paramName));
               isValid = false;
           }
       }
       
       Check(Name, nameof(Name));
       Check(Password, nameof(Password));
       Check(Address, nameof(Address));
       Check(RootDistinguishedName, nameof(RootDistinguishedName));
       
       // Only zero and negative numbers are rejected here; no upper bound is checked.
       if(Port <= 0){
           reporter?.AppendLine(
               string.Format(Resource.ArgumentIsWrong, nameof(Port)));
           isValid = false;
       }
           
       return isValid;
   }

    public string Name { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
   
    public string Domain { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    /// <summary>
    /// 389 is the standard LDAP port, but it stays only when nothing sets Port, since Create always
    /// overwrites it.
    /// </summary>
    public int Port { get; set; } = 389;

    public string RootDistinguishedName { get; set; } = string.Empty;
    
    public string RootGroup { get; set; } = string.Empty;
}
