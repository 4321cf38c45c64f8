namespace SmartLib
{
    static class Suvar
    {
        // xdata and catalog millimetres to drawing metres, and back
        public const double UUS2B = 0.001;
        /// <summary>
        /// Inverse of UUS2B: 2.5 drawing metres times this gives 2500.
        /// </summary>
        public const double UUB2S = 1000;
        // block marking a clash
        public const string SUX01 = "SUX01";
    }
}
