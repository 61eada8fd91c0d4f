using UnityEngine;
using UnityEngine.SceneManagement; // Подключает библиотеку управления сценами

public class MainMenu : MonoBehaviour
{
    [Header("UI Panels")]
    public GameObject levelSelectPanel;

    // Открыть панель выбора уровней
    public void OpenLevelSelect()
    {
        levelSelectPanel.SetActive(true);
    }

    // Закрыть панель выбора уровней
    public void CloseLevelSelect()
    {
        levelSelectPanel.SetActive(false);
    }

    // Выйти из игры
    public void QuitGame()
    {
        Debug.Log("Игра закрылась");
        // Application.Quit has no effect inside the editor; the log line shows the call was
        // reached.
        Application.Quit();
    }

}
