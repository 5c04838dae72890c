using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Two-column list of hidden words shown as '?' until found, with manual scrolling and saving of
/// newly found indices.
/// </summary>
public class DictionaryManager : MonoBehaviour
{

    //holds what the title text should always start as
    string hiddenWordsTitle = string.Empty;
    //dictionary list element prefab. has an 'invisible' button
    public GameObject hiddenWordPrefab;
    public GameObject Viewport;
    public GameObject MoveTrack;
    public GameObject Hidden;
    public GameObject WordList;
    public GameObject ListBG;

    public Sprite Valid;

    RectTransform rectMove;
    RectTransform rectList;


    string[] wordsList;
    GameObject[] hiddenWord;
    int hiddenWordsFound;

    //list of words that have already been seen. useful for words that are in two places at the same time (such as white/red/blue/etc)
    List<string> otherWordsDone = new List<string>();

    float heightMargin = 48f;
    float widthMargin;
    float startY = -10;
    float startX = 30;
    float lengthMargin = 30;

    float positionMax;
    float positionMin;
    Vector2 positionOrigin;

    float heightList;
    float MoveY;
    float heightView;

    bool dicoActive;

    int[] index_found;

    List<int> new_index_found = new List<int>();

    bool hiddenWordsLoaded;
    private void Update()
    {

        //handles scrolling. does nothing if the scrollbar wasn't touched
        if (dicoActive)
        {
            // The MoveTrack rect is what the player drags; the word list follows it, clamped with
            // resistance.
            MoveY = rectMove.anchoredPosition.y;

            //if the scroll is in a valid range, just set the scroll where the player scrolled to
            if (MoveY >= positionMin && MoveY <= positionMax)
            {
                rectList.anchoredPosition = rectMove.anchoredPosition;
            }

            //if the scroll is too far down or up, it gets 'dampened', to give a feeling of resistance, and then the scroll is set to limit+a dampened value of how much over the limit scrolled
            else if (MoveY < positionMin)
            {
                Vector2 tempPos = new Vector2(0, positionMin);
                // Overscroll is scaled to 30%: dragging 100 units past the limit moves the list
                // 30.
                tempPos.y += (MoveY - positionMin) * 0.3f;
                rectList.anchoredPosition = tempPos;
            }

            else if (MoveY > positionMax)
            {
                Vector2 tempPos = new Vector2(0, positionMax);
                tempPos.y += (MoveY - positionMax) * 0.3f;
                rectList.anchoredPosition = tempPos;
            }
        }

    }

    /// <summary>
    /// reads the hidden words of a specific level from a json
    /// uses dynamic arrays
    /// </summary>
    /// <param name="wordsJSON"></param>
    public void DictionarySet(List<string> wordsJSON)
    {
        // Another level's list starts afresh: its words gone, none found and none loaded yet.
        if (hiddenWord != null) foreach (GameObject word in hiddenWord) Destroy(word);
        otherWordsDone.Clear();
        hiddenWordsFound = 0;
        hiddenWordsLoaded = false;
        wordsList = new string[wordsJSON.Count];
        for (int a = 0; a < wordsList.Length; a++)
        {
            wordsList[a] = wordsJSON[a];
        }
        //gets the two dictionary rect transforms
        rectMove = MoveTrack.GetComponent<RectTransform>();
        rectList = WordList.GetComponent<RectTransform>();

        heightView = Viewport.GetComponent<RectTransform>().rect.height;

        //set the minimum scroll value (allowed on screen stuff is between positionMin and positionMax. anything above or below just gets "dampened")
        positionMin = rectMove.anchoredPosition.y;

        //since there's dual columns, gets the max width for detecting which side of the screen it should be on
        widthMargin = Viewport.GetComponent<RectTransform>().rect.width * 0.48f;

        //every time the dictionary is set, it's reset to starting position
        positionOrigin = new Vector2(0, positionMin);
        rectMove.anchoredPosition = positionOrigin;
        rectList.anchoredPosition = positionOrigin;

        //initialize dictionary list
        hiddenWord = new GameObject[wordsList.Length];

        //this block of code is basically just a ceil() but on integers
        //the height of the list is (number of rows * height of one row) - 2*startY + an arbitrary height so there is slight over-scroll
        float listSize = 0;
        // Rows = ceil(count / 2): 7 words give 4 rows.
        if (wordsList.Length % 2 == 0) listSize = (wordsList.Length * 0.5f);
        else listSize = ((wordsList.Length + 1) * 0.5f);

        // With 4 rows: 4 * 48 + 20 + 30 = 242 units tall.
        heightList = ((listSize * heightMargin) - (2 * startY) + lengthMargin);

        //Get the max scroll allowed. make sure it's not below the minimum
        positionMax = Mathf.Max(positionMin, heightList - heightView);

        //resize the mask and list to the height that was previously calculated
        Vector2 sizeList = new Vector2(Viewport.GetComponent<RectTransform>().rect.width, heightList);

        rectMove.sizeDelta = sizeList;
        rectList.sizeDelta = sizeList;

        //isntantiate every word element as a child of the word list
        Vector2 tempPos;
        tempPos = new Vector2();
        int row = 0;
        for (int a = 0; a < hiddenWord.Length; a++)
        {
            //starts at the y origin, drops by one 'level' after every second element (margin is heightMargin)
            tempPos.y = startY - row * heightMargin;
            if (a % 2 == 0)
            {
                tempPos.x = startX;
            }
            else
            {
                tempPos.x = startX + widthMargin;
                // Row counter advances after each right-hand word, so pairs share a y.
                row++;
            }

            hiddenWord[a] = Instantiate(hiddenWordPrefab, Vector2.zero, Quaternion.identity, WordList.transform);
            hiddenWord[a].GetComponent<RectTransform>().anchoredPosition = tempPos;
        }

        //set the hidden '?' symbols. writes as many '?' as allowed, instead of the whole word
        for (int a = 0; a < hiddenWord.Length; a++)
        {
            for (int b = 0; b < wordsList[a].Length; b++)
            {
                // One '?' per letter; an empty word gets no '?' and stays fully opaque.
                hiddenWord[a].GetComponentInChildren<Text>().text += "?";

                //hidden elements are set to 50% opacity
                hiddenWord[a].GetComponent<CanvasGroup>().alpha = 0.5f;

            }
        }

        //load words already found
        index_found = HiddenWordManager.LoadFromJSON(wordsList);
        // A saved index list longer than the word list is ignored as not matching this level.
        if (index_found.Length > 0 && index_found.Length <= wordsList.Length)
        {
            foreach (int index in index_found)
            {
                // Reveals each saved word; hiddenWordsLoaded is still false so they are not queued
                // for saving again.
                WordSearch(wordsList[index]);
            }
        }

        //dictionary title includes the number of hidden words, so it needs to be updated every time the dictionary is loaded
        hiddenWordsTitle = ("Hidden words " + hiddenWordsFound + "/" + wordsList.Length);

        hiddenWordsLoaded = true;
    }

    public bool[] WordSearch(string word)
    {
        //so there are two return cases for this method
        //1 - looking up a valid word. this includes both a word still not discovered and an already discovered one
        //2 - looking up an invalid word
        //big difference between searching for a word that was already discovered and a word that hasn't been discovered is that the font effects don't happen if the word has already been seen
        //this is a dual variable return. both have to be returned
        //first argument is @validWord. this bool is returned everytime the word is valid
        //second argument is @hasSeenWord. this bool is false in case the first search, and changed/returned as true when the word has already been seen

        bool[] answer = new bool[2];

        //valid mark color of the prefab, read from it so revealed entries match its styling
        Color validColor = hiddenWordPrefab.transform.GetChild(0).GetComponentInChildren<Image>().color;

        // The loop does not stop at the first match, so a word listed twice is checked at each
        // position.
        for (int a = 0; a < wordsList.Length; a++)
        {
            //for every array element in the list, compares the current element in the list with the word we're looking for
            if (word == wordsList[a])
            {
                //if the word hasn't been seen before, it then proceeds with updating the UI
                if (!otherWordsDone.Contains(word))
                {
                    //this is how the word in the list is updated. first block is the actual text of the word
                    hiddenWord[a].GetComponentInChildren<Text>().text = wordsList[a];

                    //fetches the valid mark image of the first child
                    hiddenWord[a].transform.GetChild(0).GetComponentInChildren<Image>().color = validColor;
                    hiddenWord[a].transform.GetChild(0).GetComponentInChildren<Image>().sprite = Valid;

                    //makes the entire element 100% opaque
                    hiddenWord[a].GetComponent<CanvasGroup>().alpha = 1;

                    answer[0] = true;
                    otherWordsDone.Add(word);
                    // Only words found after loading are queued for SaveDictionary.
                    if (hiddenWordsLoaded) new_index_found.Add(a);
                    hiddenWordsFound++;
                }
                //if the word is a valid word in the list, but has already been seen, just sends the @hasSeenWord as true
                else
                {
                    answer[1] = true;
                }
            }
        }
        return answer;
    }

    //sets the dictionary into motion
    public void DictionaryAppear()
    {
        dicoActive = true;
        hiddenWordsTitle = ("Hidden words " + hiddenWordsFound + "/" + wordsList.Length);
        Hidden.GetComponent<Text>().text = hiddenWordsTitle;
    }

    //gets the dictionary out of view
    public void HideDictionary()
    {
        dicoActive = false;
        // Resets only the track; Update is stopped, so the list keeps its position until the next
        // DictionarySet.
        rectMove.anchoredPosition = positionOrigin;
    }

    public void SaveDictionary()
    {
        if (new_index_found.Count > 0)
        {
            for (int i = 0; i < new_index_found.Count; i++)
            {
                // Saves each index separately, then clears the queue so repeated calls do not save
                // duplicates.
                HiddenWordManager.SaveToJSON(new_index_found[i]);
            }
            new_index_found.Clear();
        }
    }


}
