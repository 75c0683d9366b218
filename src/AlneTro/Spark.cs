namespace AlneTro
{
    /// <summary>Partícula das fagulhas douradas do fundo.</summary>
    internal class Spark
    {
        public float X, Y;       // posição
        public float R;          // raio
        public float Vy;         // subida
        public float Drift;      // balanço lateral
        public float Phase;      // fase do balanço
        public float Life;       // 0..1, some com o tempo
        /// <summary>
        /// Gold colour when true, pale otherwise; about two in three are gold.
        /// </summary>
        public bool Gold;
    }
}
