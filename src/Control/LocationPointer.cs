namespace Control
{
    /// <summary>
    /// Static references to the scene's shared components. Each one sets its own field in Awake.
    /// </summary>
    public static class LocationPointer
    {
        public static ConnectionTimeoutHandler connectionTimeoutHandler;
        public static DatabaseConnection databaseConnection;
        public static MenuController menuController;
        public static Main.Patient currentPatient;
    }
}
