/*
 * Holds one attribute comparison that LdapFilter renders as a parenthesised clause.
 */
namespace AdStorage.Tools;

public record Op(string Attribute, string Value, OperatorLdap OperatorLdap );
