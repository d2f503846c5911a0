// Leaves a visible mark on the page each time it runs; the block keeps a second run's names apart.
{
    const mark = document.createElement('p');
    mark.className = 'sample-script-mark';
    mark.textContent = 'sample.js ran';
    document.body.appendChild(mark);
}
