namespace Allevik.Platform.Server;

internal sealed record CashWriteContext(string Company, int CompanyId, int UserId, string UserName, bool Admin, bool ChangeApproved, bool LockCash, IReadOnlyList<string> Codes, IReadOnlyList<string> Departments, bool ProjectRequired, bool SalespersonRequired, bool PurchaseSalespersonRequired, IReadOnlyList<short>? HiddenCustomerTypes = null, bool AccountingPrompt = false, bool LimitNumber = false, bool CanHidden = false, bool HiddenDefault = false, bool TriState = false, IReadOnlyList<string>? CompanyDepartments = null, bool ClosingPrompt = false, decimal CashLimit = 0m, bool AuthorizedSalesperson = false)
{
    /// <summary>
    /// For UserId 5, Company "A" and CompanyId 2 this is "5:A:2".
    /// </summary>
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";

    internal bool CanCode(object? value) => CashAccountScope.Allows(Admin, Codes, value);
    /// <summary>
    /// Unlike codes, a blank department passes only if Departments itself contains "". This matches
    /// the SQL department filter, which has no blank allowance.
    /// </summary>
    internal bool CanDepartment(object? value) => Admin || Departments.Contains(Convert.ToString(value) ?? "");
}
