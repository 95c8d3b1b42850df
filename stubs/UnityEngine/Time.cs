// Stand-in for UnityEngine.Time: every clock advances with the frames that the host runs.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)timeAsDouble;
        public static double realtimeSinceStartupAsDouble => timeAsDouble;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Here timeScale is only stored and scales nothing, whereas Unity scales deltaTime and
        /// time by it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            timeAsDouble += seconds;
            frameCount++;
        }
    }
}
