// Something whose state goes into and comes back from the user's SaveData.
public interface ISaveable
{
    void PopulateSaveData(SaveData saveData);

    void LoadFromSaveData(SaveData saveData);
}
