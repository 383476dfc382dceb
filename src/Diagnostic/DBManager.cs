using Control;

namespace Diagnostic
{
    public static class DBManager
    {
        /// <summary>
        /// The signed-in institution, as GetInstitutionInformation returned it.
        /// </summary>
        public static Institution completeInstitutionData;
    }
}
