using UnityEngine;

/// <summary>
/// Утилита для настройки якоря меча (HingeJoint2D).
/// По умолчанию спрайт меча имеет Pivot в центре и лезвие вверх,
/// поэтому anchor нужно установить в нижнюю часть для правильного вращения от рукояти.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class SwordAnchorSetup : MonoBehaviour
{
    [Header("Sword Dimensions")]
    [Tooltip("Полная длина меча от рукояти до кончика (в юнитах).")]
    [SerializeField] private float bladeLength = 2f;
    
    [Tooltip("Длина рукоятки (часть меча, которая в руке героя).")]
    [SerializeField] private float handleLength = 0.3f;
    
    [Tooltip("Предположение о положении Pivot спрайта.")]
    [SerializeField] private PivotPosition spritePivotPosition = PivotPosition.Center;
    
    [Header("HingeJoint2D Setup")]
    [Tooltip("Автоматически настроить HingeJoint2D при старте.")]
    [SerializeField] private bool autoConfigureJoint = true;
    
    [Tooltip("Использовать мотор для управления вращением.")]
    [SerializeField] private bool useMotor = false;
    
    [Tooltip("Максимальная скорость вращения мотора.")]
    [SerializeField] private float motorSpeed = 100f;
    
    [Tooltip("Максимальный крутящий момент мотора.")]
    [SerializeField] private float maxMotorTorque = 500f;
    
    [Tooltip("Использовать ограничение угла поворота.")]
    [SerializeField] private bool useLimits = false;
    
    [Tooltip("Минимальный угол поворота.")]
    [SerializeField] private float lowerAngleLimit = -90f;
    
    [Tooltip("Максимальный угол поворота.")]
    [SerializeField] private float upperAngleLimit = 90f;

    [Header("Center of Mass")]
    [Tooltip("Автоматически настроить центр масс.")]
    [SerializeField] private bool autoConfigureCenterOfMass = true;
    
    [Tooltip("Смещение центра масс к кончику (0 = рукоять, 1 = кончик).")]
    [Range(0f, 1f)]
    [SerializeField] private float centerOfMassPosition = 0.6f;

    [Header("Debug")]
    [SerializeField] private bool showDebugGizmos = true;
    [SerializeField] private Color anchorColor = Color.yellow;
    [SerializeField] private Color centerOfMassColor = Color.magenta;

    // Кэшированные компоненты
    private Rigidbody2D rb;
    private HingeJoint2D hingeJoint;

    // Рассчитанные позиции
    private Vector2 calculatedAnchor;
    private Vector2 calculatedCenterOfMass;

    public enum PivotPosition
    {
        Center,      // Pivot в центре спрайта
        Bottom,      // Pivot в нижней части (в рукояти)
        Top          // Pivot в верхней части
    }

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        hingeJoint = GetComponent<HingeJoint2D>();
    }

    private void Start()
    {
        // Рассчитываем позицию якоря
        CalculateAnchorPosition();
        
        // Автоматическая настройка Rigidbody2D
        if (autoConfigureCenterOfMass)
        {
            SetupCenterOfMass();
        }
        
        // Автоматическая настройка Joint
        if (autoConfigureJoint && hingeJoint != null)
        {
            SetupHingeJoint();
        }
        
        // Логгирование конфигурации
        LogConfiguration();
    }

    /// <summary>
    /// Рассчитывает позицию якоря в локальных координатах спрайта.
    /// </summary>
    private void CalculateAnchorPosition()
    {
        float anchorY;
        
        switch (spritePivotPosition)
        {
            case PivotPosition.Center:
                // Pivot в центре, якорь в рукояти (снизу)
                anchorY = -(bladeLength / 2f) + (handleLength / 2f);
                break;
                
            case PivotPosition.Bottom:
                // Pivot в нижней части (рукояти), якорь чуть выше
                anchorY = handleLength / 2f;
                break;
                
            case PivotPosition.Top:
                // Pivot в верхней части, якорь смещен вниз
                anchorY = -bladeLength + (handleLength / 2f);
                break;
                
            default:
                // Never reached with the three enum values; a hinge at the sprite's lower end is
                // the fallback.
                anchorY = -(bladeLength / 2f);
                break;
        }
        
        calculatedAnchor = new Vector2(0, anchorY);
    }

    /// <summary>
    /// Настраивает центр масс меча.
    /// </summary>
    private void SetupCenterOfMass()
    {
        float comY;
        
        switch (spritePivotPosition)
        {
            case PivotPosition.Center:
                // Центр масс смещен к кончику
                // От центра (0) к кончику (bladeLength/2)
                comY = bladeLength * (centerOfMassPosition - 0.5f);
                break;
                
            case PivotPosition.Bottom:
                // Центр масс от рукояти к кончику
                comY = bladeLength * centerOfMassPosition;
                break;
                
            case PivotPosition.Top:
                // Центр масс смещен вниз
                comY = -bladeLength * (1f - centerOfMassPosition);
                break;
                
            default:
                comY = bladeLength * 0.3f;
                break;
        }
        
        calculatedCenterOfMass = new Vector2(0, comY);
        // Setting centerOfMass here replaces the collider-derived automatic value.
        rb.centerOfMass = calculatedCenterOfMass;
    }

    /// <summary>
    /// Настраивает параметры HingeJoint2D.
    /// </summary>
    private void SetupHingeJoint()
    {
        if (hingeJoint == null)
        {
            Debug.LogWarning("[SwordAnchorSetup] HingeJoint2D не найден!");
            return;
        }
        
        // Устанавливаем якорь
        hingeJoint.anchor = calculatedAnchor;
        
        // Настраиваем мотор
        if (useMotor)
        {
            hingeJoint.useMotor = true;
            // JointMotor2D and JointAngleLimits2D are structs, so they are copied, edited and
            // assigned back for the change to apply.
            JointMotor2D motor = hingeJoint.motor;
            motor.motorSpeed = motorSpeed;
            motor.maxMotorTorque = maxMotorTorque;
            hingeJoint.motor = motor;
        }
        else
        {
            hingeJoint.useMotor = false;
        }
        
        // Настраиваем ограничения
        if (useLimits)
        {
            hingeJoint.useLimits = true;
            JointAngleLimits2D limits = hingeJoint.limits;
            limits.min = lowerAngleLimit;
            limits.max = upperAngleLimit;
            hingeJoint.limits = limits;
        }
        else
        {
            hingeJoint.useLimits = false;
        }
    }

    /// <summary>
    /// Выводит информацию о конфигурации в консоль.
    /// </summary>
    private void LogConfiguration()
    {
        string info = $"[SwordAnchorSetup] Конфигурация меча:\n";
        info += $"  Длина лезвия: {bladeLength}\n";
        info += $"  Длина рукоятки: {handleLength}\n";
        info += $"  Pivot спрайта: {spritePivotPosition}\n";
        info += $"  Рассчитанный Anchor: {calculatedAnchor}\n";
        info += $"  Центр масс: {calculatedCenterOfMass}";
        
        Debug.Log(info);
    }

    /// <summary>
    /// Получает текущую позицию якоря в локальных координатах.
    /// </summary>
    public Vector2 GetAnchorPosition()
    {
        CalculateAnchorPosition();
        return calculatedAnchor;
    }

    /// <summary>
    /// Получает позицию якоря в мировых координатах.
    /// </summary>
    public Vector2 GetWorldAnchorPosition()
    {
        // This uses the anchor from the last calculation; it is stale if fields change before
        // GetAnchorPosition or Start runs again. Scale applies as it does to the joint's anchor.
        return transform.TransformPoint(calculatedAnchor);
    }

    /// <summary>
    /// Получает позицию кончика меча в мировых координатах.
    /// </summary>
    public Vector2 GetWorldTipPosition()
    {
        float tipOffset;
        
        switch (spritePivotPosition)
        {
            case PivotPosition.Center:
                tipOffset = bladeLength / 2f;
                break;
            case PivotPosition.Bottom:
                tipOffset = bladeLength;
                break;
            case PivotPosition.Top:
                tipOffset = 0;
                break;
            default:
                tipOffset = bladeLength / 2f;
                break;
        }
        
        // The tip is measured along the local up axis from the pivot, scaled as the sword is, so a
        // top pivot gives the pivot itself.
        return transform.TransformPoint(Vector2.up * tipOffset);
    }

    /// <summary>
    /// Визуализация в редакторе.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!showDebugGizmos) return;
        
        CalculateAnchorPosition();
        
        // Позиция якоря
        Vector2 worldAnchor = transform.TransformPoint(calculatedAnchor);
        Gizmos.color = anchorColor;
        Gizmos.DrawWireSphere(worldAnchor, 0.1f);
        Gizmos.DrawLine(transform.position, worldAnchor);
        
        // Центр масс
        if (autoConfigureCenterOfMass)
        {
            // This repeats SetupCenterOfMass's formulas without touching the Rigidbody, so it is
            // safe to call in the editor; keep both in step.
            float comY;
            switch (spritePivotPosition)
            {
                case PivotPosition.Center:
                    comY = bladeLength * (centerOfMassPosition - 0.5f);
                    break;
                case PivotPosition.Bottom:
                    comY = bladeLength * centerOfMassPosition;
                    break;
                case PivotPosition.Top:
                    comY = -bladeLength * (1f - centerOfMassPosition);
                    break;
                default:
                    comY = bladeLength * 0.3f;
                    break;
            }
            
            Vector2 worldCOM = transform.TransformPoint(Vector2.up * comY);
            Gizmos.color = centerOfMassColor;
            Gizmos.DrawSphere(worldCOM, 0.08f);
        }
        
        // Кончик меча
        Vector2 tip = GetWorldTipPosition();
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(tip, 0.06f);
        
        // Линия от якоря до кончика
        Gizmos.color = Color.white;
        Gizmos.DrawLine(worldAnchor, tip);
    }
}
