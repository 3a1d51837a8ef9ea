using UnityEngine;

namespace WheelDiscTools
{
    public class WheelDisc : MonoBehaviour 
    {
        public enum ERollDir
        {
            e_cw = 1,
            e_ccw = 2,
        }

        public delegate void DlgRollEvent();

        // properties of wheeldisc.
        public ERollDir m_rollDir = ERollDir.e_ccw;    // the direction of rotate.
        public float m_targetAngle = 45f;       // the final rotation destination of angle.(based of init angle.).
        public float m_startAccelerate = 300f;  // the acceleration of wheeldisc starts.(dgr/s2).
        public float m_maxAngleSpeed = 300f;    // the acceleration of wheeldisc will be stop. but wheeldisc will continue keep stopping speed.
        public int m_breakAddRound = 2;         // the rotation round count will increase after wheeldisc stops.
        public float m_rollbackAngle = 10f;     // the angle of rollback.
        public float m_rollbackTime = 0.8f;     // the duration of rollback.
        public float m_initAngle = 0.0f;

        // the duration of wheeldisc stop.
        public float m_stopSecond = 0f;

        // current wheeldisc_state.
        public bool m_isRollback;
        private bool m_isBreak;

        // current params of running wheeldisc.
        private float m_currentAccelerate = 0f;
        private float m_currentAngleSpeed = 0f;
        private float m_currentAngle = 0f;
        // end.

        private bool m_isNeedAdjAngle = true;               // adjust m_currentAngle with m_targetAngle.
        private bool m_isArrivalMaxSpeed = false;           // the mark of light off with m_maxAngleSpeed.
        private bool m_isStartRollBack = false;             // mark for the state of rollback.
        // current wheeldisc angle.
        private Quaternion m_orgRotate = Quaternion.identity;

        // the initalize's params of rollback.
        private float m_rollbackFromAngle;
        private float m_rollbackToAngle;
        private float m_accumTimeForRollback = 0f;
        // end.

        // arrival target angle's callback.
        public DlgRollEvent att_dlgArrivalTargeCallback { get; set; }
        // arrival max speed's callback.
        public DlgRollEvent att_dlgArrivalMaxSpeedCallback { get; set; }


        public void startRoll()
        {
            m_isBreak = false;
            m_stopSecond = 0f;

            // reset current acc.
            m_currentAccelerate = m_startAccelerate;
            m_accumTimeForRollback = 0f;
            m_isStartRollBack = false;
        }

        public void endRoll()
        {
            m_isBreak = true;            

            int curRound = 0;
            float angle = toPerRoundAngle(m_currentAngle);
            // If the target lies less than half a turn behind the current position within this
            // round, one round is added; otherwise two, so the stop always keeps some run-out
            // distance.
            if (angle > m_targetAngle && angle < m_targetAngle + 180f)
            {
                curRound = 1;
            }
            else
            {
                curRound = 2;
            }
            // Distance left to travel: whole turns up to the target plus the extra turns, minus
            // the current angle, plus a small lead of speed * 0.01. Example: angle 100, target 45,
            // speed 300, m_breakAddRound 2 gives (0 + 2 + 2) * 360 + 45 - 100 + 3 = 1388 degrees.
            float distance = (findRound(m_currentAngle) + curRound + m_breakAddRound) * 360f + m_targetAngle - m_currentAngle + m_currentAngleSpeed * 0.01f;
            // A non-positive distance would make the deceleration divide by zero or flip sign, so
            // the disc keeps its current acceleration instead.
            if (distance <= 0)
            {
                return;
            }
            // Constant deceleration from v = 0 = v0^2 + 2*a*d, so the disc stops after covering
            // distance. Example: speed 300 over 1388 degrees gives about -32.4 dgr/s2.
            m_currentAccelerate = -(m_currentAngleSpeed * m_currentAngleSpeed) / (2 * distance);
            if (m_currentAccelerate < 0)
            {
                // Time until the speed reaches zero; stays 0 when the speed is already 0.
                m_stopSecond = m_currentAngleSpeed / -m_currentAccelerate;
            }
        }

        public void resetRoll()
        {
            m_isBreak = false;           
            m_currentAngle = m_initAngle;
            m_currentAccelerate = 0f;
            m_currentAngleSpeed = 0f;
            m_accumTimeForRollback = 0f;
            m_isStartRollBack = false;
        }

        private void paramValidate()
        {
            // validate start acc.
            if (m_startAccelerate < 0f)
            {
                // Negative inspector values are flipped to positive each step rather than
                // rejected.
                m_startAccelerate = -m_startAccelerate;
            }

            // validate the max angle speed.
            if (m_maxAngleSpeed < 0f)
            {
                m_maxAngleSpeed = -m_maxAngleSpeed;
            }

            // validate the cout that is added after break.
            if (m_breakAddRound < 0)
            {
                m_breakAddRound = -m_breakAddRound;
            }

            // validate the angle of rollback.
            if (m_rollbackAngle < 0)
            {
                m_rollbackAngle = -m_rollbackAngle;
            }

            // validate the time of rollback.
            if (m_rollbackTime < 0)
            {
                m_rollbackTime = -m_rollbackTime;
            }
        }

        private void updateRoll()
        {
            // params validate
            paramValidate();           

            // restore the original rotation before applying the current angle.
            this.transform.rotation = m_orgRotate;
            
            // caculate current angle speed.
            m_currentAngleSpeed += m_currentAccelerate * Time.deltaTime;

            if (m_isBreak == false)
            {
                // can't accelerate forever.
                if (m_currentAngleSpeed >= m_maxAngleSpeed)
                {
                    m_currentAccelerate = 0f;

                    // max is defined by parameter.
                    m_currentAngleSpeed = m_maxAngleSpeed;

                    // just call once.
                    if (m_isArrivalMaxSpeed == false)
                    {
                        m_isArrivalMaxSpeed = true;

                        if (att_dlgArrivalMaxSpeedCallback != null)
                        {
                            att_dlgArrivalMaxSpeedCallback();
                        }
                    }
                }
                else
                {
                    // Clearing the flag lets the max-speed callback fire again after the speed
                    // drops below the cap.
                    m_isArrivalMaxSpeed = false;
                }
            }
            else
            {
                // to stop.
                if (m_currentAngleSpeed <= 0f)
                {
                    m_currentAngleSpeed = 0f;
                    m_currentAccelerate = 0f;

                    // just run one time.
                    if (m_isNeedAdjAngle == true)
                    {
                        m_isNeedAdjAngle = false;
                        // Snaps to the exact target to remove the numeric error left by the
                        // integration; m_targetAngle is below one turn, so the rotation matches.
                        m_currentAngle = m_targetAngle;

                        // if ( rollback is open ).
                        if (m_isRollback)
                        {
                            m_isStartRollBack = true;

                            // set params of rollback.
                            m_rollbackFromAngle = m_currentAngle;
                            // Rollback moves backwards from the target by m_rollbackAngle degrees,
                            // in the same direction sense as m_rollDir.
                            m_rollbackToAngle = m_currentAngle -m_rollbackAngle;
                        }
                        else
                        {
                            if (att_dlgArrivalTargeCallback != null)
                            {
                                // rollback is not open, then call once.
                                att_dlgArrivalTargeCallback();
                            }
                        }
                    }                    
                }
                else
                {
                    // Re-arms the one-time snap while the disc is still slowing down.
                    m_isNeedAdjAngle = true;
                }
            }            
           
            // caculate current angle.
            if (m_isStartRollBack == false)
            {
                m_currentAngle += m_currentAngleSpeed * Time.deltaTime;
            }
            else
            {
                if (m_rollbackTime <= 0)
                {
                    Debug.LogError("m_rollbackTime <= 0.0f");
                    // With no rollback time the rollback completes in this step.
                }

                m_accumTimeForRollback += Time.deltaTime;
                // Linear interpolation factor from 0 to 1 across m_rollbackTime; clamped to 1 on
                // the last step, which also fires the arrival callback once.
                float i = m_accumTimeForRollback / m_rollbackTime;
                if ( m_accumTimeForRollback >= m_rollbackTime)
                {
                    i = 1f;
                    if (att_dlgArrivalTargeCallback != null)
                    {
                        att_dlgArrivalTargeCallback();
                    }
                    m_isStartRollBack = false;
                }
                m_currentAngle = m_rollbackFromAngle * (1 - i) + m_rollbackToAngle * i;
            }

            // change angle far over 360.
            if (m_currentAngle >= 360 * 100)
            {
                // Keeps the float small to preserve precision; adding one turn keeps the angle
                // positive and the visible rotation unchanged. Example: 36010 becomes 10 + 360 =
                // 370.
                m_currentAngle = toPerRoundAngle(m_currentAngle);
                m_currentAngle += 360;
            }

            // rotate wheeldisc.
            switch (m_rollDir)
            {
                case ERollDir.e_cw :
                    transform.Rotate(Vector3.back, m_currentAngle, Space.World);
                    break;
                case ERollDir.e_ccw :
                    transform.Rotate(Vector3.forward, m_currentAngle, Space.World);
                    break;
            }
        }

        private float toPerRoundAngle(float angle)
        {
            // Angle within the current turn; for negative angles the result is negative because
            // findRound truncates toward zero.
            return angle - findRound(angle) * 360f;
        }

        private int findRound(float angle)
        {
            // Cast truncates, so e.g. 725 gives 2 and -10 gives 0.
            return (int)(angle / 360d);
        }

        // Use this for initialization
        private void Start () {
            resetRoll();

            // Captured after resetRoll so later steps rotate relative to the pose the object had
            // at start.
            m_orgRotate = transform.rotation;
        }

        // Update is called once per frame
        private void Update () 
        {        
        }

        void FixedUpdate()
        {
            updateRoll();
        }

        // Update is called late for each frame.
        private void LateUpdate()
        {
        }
    }
}
