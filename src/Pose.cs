namespace ShamrockSaver
{
    /// <summary>
    /// One shape's state for a frame, as the show plan works it out and the renderer draws it.
    /// </summary>
    struct Pose
    {
        public V3    P;          // place
        public Q     R;          // turn
        public float S;          // size
        public float Glow;
        public float Calm;       // how far the idle spin is damped, 0 to 1
        public float A;          // the kind's animation value
        public float Tint;       // a whole code plus a strength fraction, as Choreo.TintScale reads it
    }
}
