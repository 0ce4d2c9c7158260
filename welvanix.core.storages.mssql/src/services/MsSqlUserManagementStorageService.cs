/*
 * Persists account roles, accounts and per-user data through named database commands and maps the
 * result rows into role and account objects. Role and account write commands return a single-value
 * result that the method checks for an exact shape of one table, one row and one column. That
 * value is read as the new id, the echoed id or a success flag; any other shape yields 0 or false.
 * Account reads pass a where-clause text to core.getAccounts, and deserializeUsers expects
 * accounts in the first table and role assignments in the second. On activation, unit-testing runs
 * seed an admin account; otherwise external group accounts are reclassified as server or domain
 * groups.
 */
namespace welvanix.core.storages.mssql.services
{
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using welvanix.core.framework;
  using welvanix.core.framework.attributes;
  using welvanix.core.framework.constants.userManagement;
  using welvanix.core.framework.data.security;
  using welvanix.core.framework.data.userManagement;
  using welvanix.core.framework.extensions;
  using welvanix.core.framework.interfaces.environment;
  using welvanix.core.framework.interfaces.security;
  using welvanix.core.framework.interfaces.services;
  using welvanix.core.framework.interfaces.userManagement;

  /// <summary>
  /// General implementation for user management.
  /// </summary>
  public sealed class MsSqlUserManagementStorageService : MsSqlCoreBaseStorageService, IUserManagementStorage
  {
    /// <inheritdoc/>
    protected override string[] ServiceNames { get; } = new string[] { "welvanix.userManagement.userStorage" };

    /// <summary>
    /// Injection <see cref="IEnvironment"/>.
    /// </summary>
    [InjectedService(welvanix.core.framework.constants.services.RunLevel.Activate)]
    private IEnvironment environment;

    /// <summary>
    /// Injection <see cref="IDomainNameTranslation"/>.
    /// </summary>
    [InjectedService(welvanix.core.framework.constants.services.RunLevel.Activate)]
    private IDomainNameTranslation domainNameTranslation;

    /// <inheritdoc/>
    public WelvanixAccountRoleData[] GetAllAccountRoles()
    {
      // An empty parameter dictionary is passed; the first table is mapped by getAccountRoles.
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getAllAccountRoles", new Dictionary<string, object>()))
      {
        return this.getAccountRoles(dataSet.Tables[0].Rows.OfType<DataRow>());
      }
    }

    /// <inheritdoc/>
    public WelvanixAccountRoleData[] GetAccountRoles(int[] roleIds)
    {
      // The id array is handed over as one parameter; how it is expanded is up to the command.
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getAccountRoles", new Dictionary<string, object>() { { "@RoleIds", roleIds } }))
      {
        return this.getAccountRoles(dataSet.Tables[0].Rows.OfType<DataRow>());
      }
    }

    /// <inheritdoc/>
    public int AddAccountRole(string name, string description, int priority, string accessRights)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.addAccountRole", new Dictionary<string, object>() { { "@Name", name }, { "@Description", description }, { "@Priority", priority }, { "@AccessRights", accessRights } }))
      {
        // Example: a result of one table with one row holding 7 returns 7; an empty result returns
        // 0.
        return ((dataSet.Tables.Count == 1) && (dataSet.Tables[0].Rows.Count == 1) && (dataSet.Tables[0].Rows[0].ItemArray.Length == 1)) ? System.Convert.ToInt32(dataSet.Tables[0].Rows[0].ItemArray[0]) : 0;
      }
    }

    /// <inheritdoc/>
    public bool UpdateAccountRole(WelvanixAccountRoleData accountRole)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.updateAccountRole", new Dictionary<string, object>() { { "@RoleId", accountRole.Id }, { "@Name", accountRole.Name }, { "@Description", accountRole.Description }, { "@Priority", accountRole.Priority }, { "@AccessRights", accountRole.AccessRights } }))
      {
        // True only when the command echoes back exactly the id being updated.
        return ((dataSet.Tables.Count == 1) && (dataSet.Tables[0].Rows.Count == 1) && (dataSet.Tables[0].Rows[0].ItemArray.Length == 1) && (System.Convert.ToInt32(dataSet.Tables[0].Rows[0].ItemArray[0]) == accountRole.Id));
      }
    }

    /// <inheritdoc/>
    public bool DeleteAccountRole(int roleId)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.deleteAccountRole", new Dictionary<string, object>() { { "@RoleId", roleId } }))
      {
        // The single returned value is converted to bool as the success flag.
        return ((dataSet.Tables.Count == 1) && (dataSet.Tables[0].Rows.Count == 1) && (dataSet.Tables[0].Rows[0].ItemArray.Length == 1) && System.Convert.ToBoolean(dataSet.Tables[0].Rows[0].ItemArray[0]));
      }
    }

    /// <inheritdoc/>
    public WelvanixAccountData AddAccount(string name, string description, int[] roleIds, System.DateTime created, bool isActive, int type, string passwordHash)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.addAccount", new Dictionary<string, object>() { { "@Name", name }, { "@Description", description }, { "@RoleIds", roleIds }, { "@CreateTime", created }, { "@IsActive", isActive }, { "@Type", type }, { "@PasswordHash", passwordHash } }))
      {
        // Requires exactly one account row plus one role row per requested id. With roleIds {1,
        // 3}, anything other than two role rows throws InvalidOperationException.
        if ((dataSet.Tables.Count != 2) || (dataSet.Tables[0].Rows.Count != 1) || (dataSet.Tables[1].Rows.Count != roleIds.Length))
        {
          throw new System.InvalidOperationException();
        }
        // The check above guarantees one account row, so First does not throw here.
        return this.deserializeUsers(dataSet).First();
      }
    }

    /// <inheritdoc/>
    public bool UpdateAccount(WelvanixAccountData welvanixAccount, string passwordHash)
    {
      // Role ids are taken from the account's current Roles. The password hash is passed
      // separately, so callers that keep the password pass the stored hash back in.
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.updateAccount", new Dictionary<string, object>() { { "@Id", welvanixAccount.AccountInformation.Id }, { "@Name", welvanixAccount.AccountInformation.Name }, { "@Description", welvanixAccount.AccountInformation.Description }, { "@Type", welvanixAccount.AccountInformation.Type }, { "@RoleIds", welvanixAccount.AccountInformation.Roles.Select(ar => ar.Id).ToArray() }, { "@DeleteTime", welvanixAccount.AccountInformation.Deleted }, { "@IsActive", welvanixAccount.AccountInformation.IsActive }, { "@IsDeleted", welvanixAccount.AccountInformation.IsDeleted }, { "@PasswordHash", passwordHash } }))
      {
        // Rows[0][0] reads the same single value that ItemArray[0] reads in the role methods.
        return (dataSet.Tables.Count == 1) && (dataSet.Tables[0].Rows.Count == 1) && (dataSet.Tables[0].Rows[0].ItemArray.Length == 1) && System.Convert.ToBoolean(dataSet.Tables[0].Rows[0][0]);
      }
    }

    /// <inheritdoc/>
    public WelvanixAccountData[] GetAllAccounts()
    {
      // "1 = 1" matches every row, so all accounts are returned.
      return this.getAccounts("1 = 1");
    }

    /// <inheritdoc/>
    public WelvanixAccountData[] GetAccounts(string userName)
    {
      // Single quotes are doubled so the name fits in the literal. Because this is LIKE, % and _
      // in userName act as wildcards. A null userName yields the pattern ''.
      return this.getAccounts(@"[_name] LIKE '" + userName?.Replace("'", "''") + @"'");
    }

    /// <inheritdoc/>
    public WelvanixAccountData GetAccount(int userId)
    {
      // The integer id is formatted straight into the clause; FirstOrDefault returns null when no
      // account matches.
      return this.getAccounts($@"[_id] = {userId}").FirstOrDefault();
    }

    /// <inheritdoc/>
    public void SetUserData(int userId, string userData)
    {
      this.dataBaseCommandExecution.ExecuteCommand("core.setUserData", new Dictionary<string, object>() { { "@Id", userId }, { "@UserData", userData } });
    }

    /// <inheritdoc/>
    public string GetUserData(int userId)
    {
      using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getUserData", new Dictionary<string, object>() { { "@Id", userId } }))
      {
        // Returns null unless exactly one row comes back; a DBNull value goes through CastValue.
        return ((dataSet.Tables.Count == 1) && (dataSet.Tables[0].Rows.Count == 1)) ? this.CastValue<string>(dataSet.Tables[0].Rows[0][0]) : null;
      }
    }

    /// <inheritdoc/>
    protected override void Activate()
    {
      base.Activate();
      if (Diagnostic.IsUnitTesting)
      {
        // First throws if no read-only role named "Administrator" exists, so such a role must be
        // seeded before this runs.
        var administratorRole = this.GetAllAccountRoles().First(ar => (ar.IsReadOnly && (ar.Name == "Administrator")));

        // "admin" contains no wildcard, so this checks for an account with that exact name.
        if (this.GetAccounts("admin").Length == 0)
        {
          // Creates an active internal user whose password is "admin", hashed with the base
          // class's certificates and hashing services.
          this.AddAccount("admin", string.Empty, new int[] { administratorRole.Id }, this.currentTime.GetCurrentUtcTime(), true, AccountType.InternalUser, new PasswordData(this.certificates, "admin".ToSecureString()).GetHash(this.hashing, this.certificates));
        }
      }
      else
      {
        foreach (var welvanixAccount in this.GetAllAccounts())
        {
          // Only ExternalGroup accounts are examined; names without a backslash are left
          // untouched.
          if (welvanixAccount?.AccountInformation?.Type == AccountType.ExternalGroup)
          {
            if (welvanixAccount.AccountInformation.Name?.Contains('\\') == true)
            {
              // A "HOST\group" prefix matching the current host name, compared case-insensitively,
              // marks a local server group.
              if (welvanixAccount.AccountInformation.Name.StartsWith($@"{this.environment.HostName}\", System.StringComparison.OrdinalIgnoreCase))
              {
                welvanixAccount.AccountInformation.Type = AccountType.ExternalServerGroup;
                // The stored hash is passed back so the password stays unchanged.
                this.UpdateAccount(welvanixAccount, welvanixAccount.PasswordHash);
              }
              else
              {
                try
                {
                  // Succeeds only if the part before the backslash resolves as a domain; the
                  // resolved name itself is discarded, and the account becomes a domain group.
                  this.domainNameTranslation.GetFullQualifiedDomainName(welvanixAccount.AccountInformation.Name.Split('\\')[0]);
                  welvanixAccount.AccountInformation.Type = AccountType.ExternalDomainGroup;
                  this.UpdateAccount(welvanixAccount, welvanixAccount.PasswordHash);
                }
                catch
                {
                  // Any lookup failure treats the group as local. Example: "CORP\Ops" on host
                  // "SRV1" becomes "SRV1\Ops" with type ExternalServerGroup; only the second
                  // backslash segment is kept.
                  welvanixAccount.AccountInformation.Type = AccountType.ExternalServerGroup;
                  welvanixAccount.AccountInformation.Name = $@"{this.environment.HostName}\{welvanixAccount.AccountInformation.Name.Split('\\')[1]}";
                  this.UpdateAccount(welvanixAccount, welvanixAccount.PasswordHash);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Id, Priority and IsReadOnly are cast directly and must not be DBNull; the text columns go
    /// through CastValue.
    /// </summary>
    private WelvanixAccountRoleData[] getAccountRoles(IEnumerable<DataRow> dataRows)
    {
      var result = new List<WelvanixAccountRoleData>();
      foreach (var dataRow in dataRows)
      {
        result.Add(new WelvanixAccountRoleData { Id = (int)dataRow["_id"], Name = this.CastValue<string>(dataRow["_name"]), Description = this.CastValue<string>(dataRow["_description"]), Priority = (int)dataRow["_priority"], IsReadOnly = (bool)dataRow["_is_readonly"], AccessRights = this.CastValue<string>(dataRow["_access_rights"]) });
      }
      return result.ToArray();
    }

    private WelvanixAccountData[] getAccounts(string whereClause)
    {
      // The clause is substituted through the "$WHERE$" key rather than an @-parameter, so it
      // becomes part of the SQL text.
      using (var result = this.dataBaseCommandExecution.QueryCommand("core.getAccounts", new Dictionary<string, object>() { { "$WHERE$", whereClause } }))
      {
        return this.deserializeUsers(result);
      }
    }

    private WelvanixAccountData[] deserializeUsers(DataSet dataSet)
    {
      var welvanixAccounts = new List<WelvanixAccountData>();
      foreach (var accountRow in dataSet.Tables[0].Rows)
      {
        var accountId = (int)((DataRow)accountRow)["_id"];
        // Roles are filtered from the second table by _account_id; times go through GetUtcTime.
        // Name, description and password hash are cast directly and must not be DBNull.
        var welvanixAccount = new WelvanixAccountData { AccountInformation = new WelvanixAccountInformationData { Id = accountId, Name = (string)((DataRow)accountRow)["_name"], Description = (string)((DataRow)accountRow)["_description"], Roles = this.getAccountRoles(dataSet.Tables[1].Rows.Cast<DataRow>().Where(row => accountId == (int)row["_account_id"])), Created = this.GetUtcTime(((DataRow)accountRow)["_create_time"]), Deleted = this.GetUtcTime(((DataRow)accountRow)["_delete_time"]), IsActive = (bool)((DataRow)accountRow)["_is_active"], IsDeleted = (bool)((DataRow)accountRow)["_is_deleted"], Type = (int)((DataRow)accountRow)["_type"] }, PasswordHash = (string)((DataRow)accountRow)["_password_hash"] };
        welvanixAccounts.Add(welvanixAccount);
      }
      return welvanixAccounts.ToArray();
    }
  }
}
