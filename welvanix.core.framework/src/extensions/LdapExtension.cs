using System;
using System.DirectoryServices;
using System.Linq;

namespace welvanix.core.framework.extensions
{
    public static class LdapExtension
    {
        /// <summary>
        /// The backslash is listed last. Escaping walks the list in reverse, so existing
        /// backslashes are doubled before any new ones are added. Unescaping walks it forward, so
        /// backslashes are restored last.
        /// </summary>
        public static readonly char[] SpecialCharacters = new[]
        {
            ',', '+', '"', '<', '>', ';', '\n', '\r', '=', '/', '\\'
        };

        public static string GetFullQualifiedDomainNameFromLdapPath(this string ldapPath)
        {
            var indexOfDomainComponent = ldapPath.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            if (indexOfDomainComponent < 0)
                return ldapPath;

            return ldapPath.Substring(indexOfDomainComponent)
                .Replace("Dc=", "DC=")
                .Replace("dC=", "DC=")
                .Replace("dc=", "DC=")
                .Replace(",DC=", ".")
                .Replace("DC=", string.Empty);
        }

        public static string GetLdapPathFromFullQualifiedDomainName(this string fqdn)
        {
            return $"LDAP://{fqdn}/DC={string.Join(",DC=", fqdn.Split('.'))}";
        }

        public static string GetLdapPathFromDistinguishedName(this string distinguishedName)
        {
            return distinguishedName.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                ? distinguishedName
                : $"LDAP://{distinguishedName}";
        }

        public static string GetDistinguishedNameFromLdapPath(this string ldapPath)
        {
            var start = ldapPath.IndexOf('=');
            while (start > 0 && char.IsLetter(ldapPath[start - 1]))
            {
                start--;
            }

            return ldapPath.Substring(start);
        }

        public static string GetLdapCombinedPath(this string ldapPath, params string[] relativePaths)
        {
            validateLdapPath(ldapPath);

            // The minus 2 moves from the first '=' to the start of a two-letter attribute type
            // such as "OU". Each relative path is inserted at this fixed position.
            var leafStart = GetLdapNextIndexOfCharacterInPath(ldapPath, '=', 7) - 2;
            if (leafStart < 0)
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }

            foreach (var path in relativePaths.Reverse())
            {
                ldapPath = $"{ldapPath.Substring(0, leafStart)}{path},{ldapPath.Substring(leafStart)}";
            }

            return ldapPath;
        }

        public static string GetLdapParentPath(this string ldapPath)
        {
            validateLdapPath(ldapPath);

            var nameStart = GetLdapNextIndexOfCharacterInPath(ldapPath, '=', 7);
            var nameEnd = GetLdapNextIndexOfCharacterInPath(ldapPath, ',', 7);
            // Also rejects a path with an '=' but no unescaped ',', because nameEnd is then -1.
            if (nameStart > nameEnd)
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }

            while (nameEnd > 0 && ldapPath[nameEnd - 1] == '\\')
            {
                nameEnd = GetLdapNextIndexOfCharacterInPath(ldapPath, ',', nameEnd + 1);
            }

            // Rejects an empty value such as "CN=,".
            if (nameEnd < 0 || nameStart + 1 == nameEnd)
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }

            return $"{ldapPath.Substring(0, nameStart - 2)}{ldapPath.Substring(nameEnd + 1)}";
        }

        public static string GetLdapName(this string ldapPath)
        {
            validateLdapPath(ldapPath);

            var nameStart = GetLdapNextIndexOfCharacterInPath(ldapPath, '=', 7);
            var nameEnd = GetLdapNextIndexOfCharacterInPath(ldapPath, ',', 7);
            if (nameStart > nameEnd)
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }

            while (nameEnd > 0 && ldapPath[nameEnd - 1] == '\\')
            {
                nameEnd = GetLdapNextIndexOfCharacterInPath(ldapPath, ',', nameEnd + 1);
            }

            if (nameEnd < 0 || nameStart + 1 == nameEnd)
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }

            // The value between '=' and the comma is unescaped. Example: "CN=Doe\, J,OU=u" gives
            // "Doe, J".
            var name = ldapPath.Substring(nameStart + 1, nameEnd - nameStart - 1);
            foreach (var character in SpecialCharacters)
            {
                name = name.Replace($"\\{character}", $"{character}");
            }

            return name;
        }

        /// <summary>
        /// A backslash makes the scan skip the next character, so escaped matches are ignored.
        /// Returns -1 when no match is found.
        /// </summary>
        public static int GetLdapNextIndexOfCharacterInPath(this string ldapPath, char character, int startIndex = 0)
        {
            var closingOrEscapingIndex = startIndex;
            while (closingOrEscapingIndex < ldapPath.Length)
            {
                if (ldapPath[closingOrEscapingIndex] == character)
                    break;

                if (ldapPath[closingOrEscapingIndex] == '\\')
                {
                    closingOrEscapingIndex++;
                }

                closingOrEscapingIndex++;
            }

            return closingOrEscapingIndex < ldapPath.Length ? closingOrEscapingIndex : -1;
        }

        public static string GetLdapEscapedName(this string name)
        {
            var escapedName = name;
            foreach (var character in SpecialCharacters.Reverse())
            {
                escapedName = escapedName.Replace($"{character}", $"\\{character}");
            }

            return escapedName;
        }

        private static void validateLdapPath(string ldapPath)
        {
            if (ldapPath == null)
            {
                throw new ArgumentNullException(nameof(ldapPath));
            }

            if (string.IsNullOrEmpty(ldapPath))
            {
                throw new ArgumentException("Is empty.", nameof(ldapPath));
            }

            if (!ldapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid format.", nameof(ldapPath));
            }
        }
    }
}
