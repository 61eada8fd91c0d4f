using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class LevelSelector : MonoBehaviour
{
    [Header("Кнопки уровней (по порядку 1-5)")]
    public Button[] levelButtons;

    [Header("Настройки сцен")]
    public string endlessSceneName = "EndlessMode";

    // Ключ для сохранения прогресса
    private const string LEVEL_REACHED_KEY = "LevelReached";

    void Start()
    {
        // По умолчанию, если игра запущена первый раз, открыт только 1-й уровень
        int levelReached = PlayerPrefs.GetInt(LEVEL_REACHED_KEY, 1);

        // Button i unlocks level i + 1; buttons beyond levelReached are disabled.
        for (int i = 0; i < levelButtons.Length; i++)
        {
            // Если номер кнопки (i + 1) больше, чем игрок открыл, кнопка заблокирована
            if (i + 1 > levelReached)
            {
                levelButtons[i].interactable = false;
            }
            else
            {
                levelButtons[i].interactable = true;
            }
        }
    }

    // Метод вызывается из кнопки. levelIndex - это номер уровня (от 1 до 5)
    public void LoadLevel(int levelIndex)
    {
        // Мы называем наши сцены Level1, Level2... в соответствии с настройками сборки
        SceneManager.LoadScene("Level" + levelIndex.ToString());
    }

    // Кнопка для бесконечного режима
    public void LoadEndlessMode()
    {
        SceneManager.LoadScene(endlessSceneName);
    }
    
    // Секретная функция для отладки: сброс прогресса
    public void ResetProgress()
    {
        // Deletes every saved PlayerPrefs key, not only level progress, then reloads this scene so
        // the buttons are recomputed.
        PlayerPrefs.DeleteAll();
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex); // Перезагружаем текущую сцену
    }
}
