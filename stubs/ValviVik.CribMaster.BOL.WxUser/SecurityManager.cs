// Stands in for the CribMaster server's security manager (ValviVik.CribMaster.BOL.WxUser): the current user's
// EMPLOYEE row, read from the central store through a cache.
using System.Collections.Generic;
using ValviVik.CribMaster.Data;

namespace ValviVik.CribMaster.BOL.WxUser
{
    public class SecurityManager
    {
        public class EmployeeCacheType
        {
            private readonly Dictionary<string, EMPLOYEE> _employees = new Dictionary<string, EMPLOYEE>(System.StringComparer.OrdinalIgnoreCase);

            internal EMPLOYEE Get(string id)
            {
                lock (_employees)
                {
                    EMPLOYEE employee;
                    if (!_employees.TryGetValue(id, out employee))
                    {
                        employee = EMPLOYEE.Get(id);
                        if (employee != null)
                            _employees[id] = employee;
                    }
                    return employee;
                }
            }

            public void ClearCache()
            {
                lock (_employees)
                {
                    _employees.Clear();
                }
            }
        }

        private static readonly SecurityManager _global = new SecurityManager();
        private readonly EmployeeCacheType _employeeCache = new EmployeeCacheType();

        public static SecurityManager Global
        {
            get { return _global; }
        }

        public EmployeeCacheType EmployeeCache
        {
            get { return _employeeCache; }
        }

        /// <summary>The employee EMPLOYEE.CurrentUserIDProvider names, or null.</summary>
        public EMPLOYEE CurrentEmployee
        {
            get
            {
                string id = EMPLOYEE.CurrentUserIDProvider == null ? null : EMPLOYEE.CurrentUserIDProvider();
                return string.IsNullOrEmpty(id) ? null : _employeeCache.Get(id);
            }
        }
    }
}
